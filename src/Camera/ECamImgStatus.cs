namespace CALDAZA.VCF35.Camera
{
	/// <summary>
	/// Status a camera gives with a frame.
	/// </summary>
	public enum ECamImgStatus
	{
		Normal = 0,
		Error,
	}
}
