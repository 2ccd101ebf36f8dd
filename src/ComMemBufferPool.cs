using System.Threading;
using CALDAZA.VCF35.Async;
using CALDAZA.VCF35.Memory;
using CALDAZA.VCF35.Sequence;


namespace CALDAZA.VCF35.ResourceMgr
{
    /// <summary>
    /// Special expanded from 'DataQueuePool' to maintain pool of com-buffer for holding images.
    /// 
    /// *. It's usually used in multi-threading, including the threads of capturing, image pre-processing,
    ///    and/or other manual uses.
    /// </summary>
    public class ComMemBufferPool : DataQueuePool<ComMemBuffer>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="w">image width</param>
        /// <param name="h">image height</param>
        /// <param name="f">flags, usually left as ZERO meaning nothing</param>
        /// <param name="count">Specify a pool size needed, 0 or less means 1. If <c>not bDynamic</c>,
        /// value of this parameter is what you actually get. Or you will get at least one, and you can
        /// allocate more in the future with <c>DataQueuePool.AllcateOneInBulk()</c>.</param>
        /// <param name="bIntelligentMgr">If it's false, ignores intelligent manage mechanism.
        /// Otherwise, all working queues are cached as the count of <param name="count"/>.
        /// It supports automatic scale larger queues when currently queued items full except
        /// for extra allocation, but does not support automatic reduce queue cache size when
        /// those items are free yet.</param>
        public ComMemBufferPool(int w, int h, int f, int count, bool bIntelligentMgr) 
            : base (count, bIntelligentMgr)
        {
            // allocate buffers
            if (_BackupList != null)
            {
                // Every pre-built item gets a buffer of the same width, height and flags; null
                // shells are skipped.
                for (int i = 0; i < _BackupList.Count; i++)
                {
                    if (_BackupList[i] != null)
                        _BackupList[i].Data = new ComMemBuffer((uint)w, (uint)h, (uint)f);
                }
            }

            //cache details
            m_nImgW = w;
            m_nImgH = h;
            m_nImgF = f;
        }

        #region Protected overloads for internal buffer allocating
        /// <summary>
        /// See if enough memory could be used to construct buffer item, each buffer onwns
        /// different images dimension.
        /// </summary>
        /// <param name="itemShell">Item shell object depend on.</param>
        /// <returns>If succeed (enough memory and resource) returns true, else returns false.</returns>
        protected override bool AllocateItemData(DataQueueItem<ComMemBuffer> itemShell)
        {
            if (itemShell == null)
                return false;
            // Negative sizes or flags wrap to large unsigned values through the uint casts.
            itemShell.Data = new ComMemBuffer((uint)m_nImgW, (uint)m_nImgH, (uint)m_nImgF);
            // Checks the stored result, so it is true whenever the constructor returns without
            // throwing.
            if (itemShell.Data != null)
                return true;
            return false;
        }
        #endregion

        #region Private implementation

        private int m_nImgW;
        private int m_nImgH;
        private int m_nImgF;

        #endregion
    }

    #region Local datum

    /// <summary>
    /// Running class for multithreading capturing based process
    /// specialy process one image callback, just for collection
    /// usage, and do NOT expose any detailed stuff
    /// </summary>
    internal class MTCBPImageDat
    {
        #region Shared

        /// <summary>
        /// Restore the image at given index as image captured.
        /// This index maybe unnecessarily equal to '_contxt.Addition'.
        /// </summary>
        internal int _nIndex = -1;

        /// <summary>
        /// The image here maybe invalid, ensure '_bReady' first!
        /// </summary>
        internal bool _bReady;
        internal SeqBasicDataItem _ImgContxt;
        internal SeqBasicDataItemResourceHandler _fpHandleContxt;
        //*.specific buffer allocated from external or internal owned
        internal LocMemBuffer _Buffer;
        //*.specific buffer reference item from pool
        internal DataQueueItem<LocMemBuffer> _PoolItem;
        #endregion

        internal MTCBPImageDat()
        { }

        /// <summary>
        /// An index of -1 means no image slot is assigned.
        /// </summary>
        internal MTCBPImageDat(int index, SeqBasicDataItem contxt, SeqBasicDataItemResourceHandler fp)
        {
            _nIndex = index;
            _ImgContxt = contxt;
            _fpHandleContxt = fp;
        }

        /// <summary>
        /// Close and release all resources specific.
        /// </summary>
        internal void Close()
        {
            // The context handler runs before the references are cleared, so it still receives the
            // context.
            if (_fpHandleContxt != null)
                _fpHandleContxt(_ImgContxt);
            _fpHandleContxt = null;
            _ImgContxt = null;
            // A pooled buffer goes back to its pool and is not disposed; only a buffer owned
            // without a pool item is disposed here.
            if (_PoolItem != null)
                _PoolItem.Back2Owner();
            else if (_Buffer != null)
                _Buffer.Dispose();
            _PoolItem = null;
            _Buffer = null;

            _bReady = false;
            // Resets to the same state as the parameterless constructor, so the object can be
            // reused.
            _nIndex = -1;
        }
    }
    /// <summary>
    /// Running class for multithreading capturing based process 
    /// specialy process one image session callback, just for collection
    /// usage, and do NOT expose any detailed stuff
    /// </summary>
    internal class MTCBPSessionDat
    {
        /// <summary>
        /// Same special. Usually invalid status as here item no longer used
        /// normally released, and cancelled or dropped directly by threads owner.
        /// </summary>
        internal bool _bInvalid;
        /// <summary>
        /// Below fields should be created at initial.
        /// </summary>
        internal uint _nID;
        internal SeqBasicDataItem _SessionContxt;
        internal SeqBasicDataItemResourceHandler _fpHandleContxt;

        internal int _nImages;

        //total pre-process sequence names
        internal string[] _PreprocSequenceNames;                //NULL if no need to do preprocessing.

        //* currently frame specificating pre-process seqeunces pool but not one!
        internal SequencePool[] _PreprocSeqPools;

        //automation
        internal bool _bWriteFile;
        internal bool _bWriteFree;
        internal MTPreprocDoneGetFileNameHandler _fpGetFileName;
        //final result
        internal MTCBPImageDat[] _arrImages;
        //Total inspection sequence names
        internal string[] _InspSequenceNames;               //overall execute ONCE with first sequence

        //for below changing!
        internal object _hSyncAnImage = new object();


        internal MTCBPSessionDat()
        { }

        internal MTCBPSessionDat(SeqBasicDataItem contxt, SeqBasicDataItemResourceHandler fp, 
            int nImages, string seqNm, string inspSeqNm)
        {
            _SessionContxt = contxt;
            _fpHandleContxt = fp;
            // A negative image count is stored as 0 and gives no image array.
            _nImages = nImages < 0 ? 0 : nImages;
            _arrImages = nImages <= 0 ? null : new MTCBPImageDat[nImages];
            // The name and pool arrays exist only when there is at least one image, so with zero
            // images they all stay null.
            if (_arrImages != null)
            {
                // One preprocessing and one inspection name shared by every image; empty names are
                // stored as null.
                _PreprocSequenceNames = new string[] { string.IsNullOrEmpty(seqNm) ? null : string.Copy(seqNm) };
                _PreprocSeqPools = new SequencePool[1];
                _InspSequenceNames = new string[] { string.IsNullOrEmpty(inspSeqNm) ? null : string.Copy(inspSeqNm) };
            }
        }

        internal MTCBPSessionDat(SeqBasicDataItem contxt, SeqBasicDataItemResourceHandler fp,
            int nImages, string seqNm, bool bWriteFile, bool bWriteFree, MTPreprocDoneGetFileNameHandler getName, 
            string inspSeqNm)
        {
            _SessionContxt = contxt;
            _fpHandleContxt = fp;
            _nImages = nImages < 0 ? 0 : nImages;
            _arrImages = nImages <= 0 ? null : new MTCBPImageDat[nImages];

            _bWriteFile = bWriteFile;
            _bWriteFree = bWriteFree;
            _fpGetFileName = getName;
            if (_arrImages != null)
            {
                _PreprocSequenceNames = new string[] { string.IsNullOrEmpty(seqNm) ? null : string.Copy(seqNm) };
                _PreprocSeqPools = new SequencePool[1];
                _InspSequenceNames = new string[] { string.IsNullOrEmpty(inspSeqNm) ? null : string.Copy(inspSeqNm) };
            }
        }

        internal MTCBPSessionDat(SeqBasicDataItem contxt, SeqBasicDataItemResourceHandler fp, 
            int nImages, bool bWriteFile, bool bWriteFree, MTPreprocDoneGetFileNameHandler getName,
            string[] preprocSeqNms, string[] inspSeqNms)
        {
            _SessionContxt = contxt;
            _fpHandleContxt = fp;
            _nImages = nImages < 0 ? 0 : nImages;
            _arrImages = nImages <= 0 ? null : new MTCBPImageDat[nImages];

            _bWriteFile = bWriteFile;
            _bWriteFree = bWriteFree;
            _fpGetFileName = getName;
            if (_arrImages != null)
            {
                if(preprocSeqNms != null)
                {
                    // Per-image arrays are made only when the name count equals the image count;
                    // otherwise a single entry holds the first name for all images.
                    _PreprocSequenceNames = new string[nImages == preprocSeqNms.Length ? nImages : 1];
                    _PreprocSeqPools = new SequencePool[nImages == preprocSeqNms.Length ? nImages : 1];
                    // The loop is bounded by both lengths because the single-entry case may be
                    // shorter than the input.
                    for (int i = 0; i < _PreprocSequenceNames.Length && i < preprocSeqNms.Length; i++)
                        _PreprocSequenceNames[i] = string.IsNullOrEmpty(preprocSeqNms[i]) ? null : string.Copy(preprocSeqNms[i]);
                }
                if (inspSeqNms != null)
                {
                    _InspSequenceNames = new string[nImages == inspSeqNms.Length ? nImages : 1];
                    for (int i = 0; i < _InspSequenceNames.Length && i < inspSeqNms.Length; i++)
                        _InspSequenceNames[i] = string.IsNullOrEmpty(inspSeqNms[i]) ? null : string.Copy(inspSeqNms[i]);
                }
            }
        }

        /// <summary>
        /// Cancel session means releasing the allocating resource.
        /// </summary>
        internal void Close()
        {
            // The image lock is held throughout, so ConvertThenResetSrc never copies a context
            // that is being released here.
            Monitor.Enter(_hSyncAnImage);
            try
            {
                // Closing twice is ignored, so handlers and buffers are released only once.
                if (_bInvalid)  //re-call!
                    return;
                _bInvalid = true;

                //contx
                if (_fpHandleContxt != null)
                    _fpHandleContxt(_SessionContxt);
                _SessionContxt = null;
                _fpHandleContxt = null;

                //automation handlers
                _bWriteFile = false;
                _fpGetFileName = null;

                //array
                if (_arrImages != null)
                {
                    for (int i = 0; i < _arrImages.Length; i++)
                    {
                        if (_arrImages[i] != null)
                        {
                            //free handle
                            if (_arrImages[i]._fpHandleContxt != null)
                                _arrImages[i]._fpHandleContxt(_arrImages[i]._ImgContxt);
                            _arrImages[i]._fpHandleContxt = null;
                            _arrImages[i]._ImgContxt = null;

                            //return buffer
                            if (_arrImages[i]._PoolItem != null)
                                _arrImages[i]._PoolItem.Back2Owner();
                            else if (_arrImages[i]._Buffer != null)
                                _arrImages[i]._Buffer.Dispose();
                            _arrImages[i]._Buffer = null;
                            _arrImages[i]._PoolItem = null;
                        }
                    }
                    _arrImages = null;
                }
            }
            finally { Monitor.Exit(_hSyncAnImage); }
        }

        /// <summary>
        /// Usually called outside before/while releasing self. 
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        internal static MTProcessedImages ConvertThenResetSrc(MTCBPSessionDat session)
        {
            if (session == null)
                return null;
            MTProcessedImages ret = null;
            Monitor.Enter(session._hSyncAnImage);
            try
            {
                // An invalid, already closed session converts to null, so images are never handed
                // out after release.
                if (!session._bInvalid)
                {
                    //create and init
                    ret = new MTProcessedImages(session._SessionContxt, session._fpHandleContxt, session._nImages);
                    if (ret != null && session._arrImages != null)
                    {
                        for (int i = 0; i < session._arrImages.Length; i++)
                        {
                            // Empty slots still get a blank buffer, keeping result indexes equal
                            // to session indexes.
                            if (session._arrImages[i] == null)
                            {
                                ret.ResetImage(i, new MTProcessedImgBuffer());
                                continue;
                            }
                            // Buffers and pool items move to the result; the session drops them
                            // below so Close will not return them a second time.
                            ret.ResetImage(i, new MTProcessedImgBuffer(session._arrImages[i]._nIndex, 
                                session._arrImages[i]._ImgContxt, session._arrImages[i]._fpHandleContxt, 
                                session._arrImages[i]._Buffer, session._arrImages[i]._PoolItem));
                        }
                    }

                    //following just insert for below convert sequence differenting below
                    ret.InspectionSequences = session._InspSequenceNames;
                    // The inspection names now belong to the result, so the session no longer
                    // holds them.
                    session._InspSequenceNames = null;

                    //dispose luggages itself and buffers reserved in above session data
                    session._SessionContxt = null;      //copied to above 'ret'
                    session._fpHandleContxt = null;     //copied to above 'ret'
                    session._nImages = 0;
                    session._arrImages = null;          //buffers copied to above 'ret'
                }
            }
            finally { Monitor.Exit(session._hSyncAnImage); }
            return ret;
        }
    }
    /// <summary>
    /// Used with pre-processing done events, describe (almost) similar to
    /// 'MTCBPSessionDat' that well-done by above pre-proccessing core. However
    /// it holding original raw session data while the above data is transformed
    /// to another compatible structure.
    /// </summary>
    internal class MTPreprocJobContext //fetchic and references to MTProcessedImages
    {
        //pre-process result
        internal MTProcessedImages _Images;
        internal SequencePool[] _SeqPools;
        //automation
        internal bool _bWriteFile;
        internal bool _bWriteFreeBuff;
        internal MTPreprocDoneGetFileNameHandler _fpGetName;

        internal MTPreprocJobContext()
        { }

        /// <summary>
        /// The image set and pools are kept by reference, not copied.
        /// </summary>
        internal MTPreprocJobContext(MTProcessedImages imgs, SequencePool[] pools, 
            bool writeFile, bool bWriteFree, MTPreprocDoneGetFileNameHandler fpGetName)
        {
            _Images = imgs;
            _SeqPools = pools;
            _bWriteFile = writeFile;
            _bWriteFreeBuff = bWriteFree;
            _fpGetName = fpGetName;
        }
    }
    #endregion
}
