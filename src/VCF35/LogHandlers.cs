namespace CALDAZA.VCF35
{
	/// <summary>
	/// Receives a normal log message.
	/// </summary>
	public delegate void LogNormalHandler(string msg);
	/// <summary>
	/// Receives a warning of the given level.
	/// </summary>
	public delegate void LogWarningHandler(int level, string msg);
	/// <summary>
	/// Receives an error of the given level.
	/// </summary>
	public delegate void LogErrorHandler(int level, string msg);
}
