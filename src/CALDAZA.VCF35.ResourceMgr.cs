/*
 * Declares two callback types: one takes processed images and returns a bool, the other returns a
 * string.
 */
using CALDAZA.VCF35.Sequence;

namespace CALDAZA.VCF35.ResourceMgr
{
    public delegate bool MTPreprocBuffersDoneHandler(MTProcessedImages images);
    public delegate string MTPreprocDoneGetFileNameHandler();
}
