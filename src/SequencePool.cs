using System.Threading;
using CALDAZA.VCF35;
using CALDAZA.VCF35.Async;
using CALDAZA.VCF35.Memory;
using CALDAZA.VCF35.Sequence;

namespace CALDAZA.VCF35.ResourceMgr
{
    /// <summary>
    /// Special expanded from 'DataQueuePool' to maintain pool of processing sequences. Sequences
    /// in the pool could be configed one by one.
    /// 
    /// *. It's usually used in multi-threading, including the threads of capturing, image pre-processing,
    ///    and/or other manual extra triggered.
    /// </summary>
    public class SequencePool : DataQueuePool<SeqStepsCallInfo>
    {
        #region Public get stuffs

        /// <summary>
        /// Name also given in initializing.
        /// </summary>
        public string PoolName
        {
            get { return m_strGivenNm; }
        }

        /// <summary>
        /// The default sequence shell to do user configurations.
        /// </summary>
        public SeqStepsCallInfo DefaultSeq
        {
            get
            {
                // Returns null once disposal has begun, so callers must check the result before
                // configuring it.
                if (!_bDisposing && !_bDisposed)
                    return m_UsrCfgSeq;
                return null;
            }
        }

        #endregion

        #region Specific constructor/destructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="strGivenNm">Name given for this sequence buffer pool. It can be NULL.</param>
        /// <param name="nPoolSize">
        /// Specify a pool size needed, 0 or less means 1.
        /// If <c>not bDynamic</c>, value of this parameter is what you actually get. Or you will get at
        /// least one, and you can allocate more in the future with <c>AllcateOneInBulk()</c>.
        /// </param>
        /// <param name="bIntelligentMgr">
        /// If it's false, ignores intelligent manage mechanism.
        /// Otherwise, all working queues are cached as the count of <param name="nPoolSize"/>.
        /// It supports automatic scale a larger queues when currently queued items full except for
        /// extra allocation, but does not support automatic reduce queue cache size when those
        /// items are free yet.
        /// </param>
        /// <param name="normLog">Handler for normal log. It can be NULL.</param>
        /// <param name="warnLog">Handler for warning log. It can be NULL.</param>
        /// <param name="errLog">Handler for error log. It can be NULL.</param>
        public SequencePool(string strGivenNm, int nPoolSize,
            bool bIntelligentMgr, LogNormalHandler normLog, LogWarningHandler warnLog, LogErrorHandler errLog)
            : base(nPoolSize, bIntelligentMgr)
        {
            // Null and empty names are both kept as null, so PoolName never returns an empty
            // string.
            m_strGivenNm = string.IsNullOrEmpty(strGivenNm) ? null : string.Copy(strGivenNm);

            //the default user configure sequence fired-up if needed
            m_UsrCfgSeq = new SeqStepsCallInfo(string.Format("{0}_PoolDefaultSeq", string.IsNullOrEmpty(strGivenNm) ? "" : strGivenNm), this);
            m_UsrCfgSeq.NorLog = normLog;
            m_UsrCfgSeq.WrnLog = warnLog;
            m_UsrCfgSeq.ErrLog = errLog;

            //logging handler
            m_fpLogNormal = normLog;
            m_fpLogWarning = warnLog;
            m_fpLogError = errLog;

            //initial pool items with its own sequence processor, increasing ID with order
            if (this._BackupList != null)
            {
                // The constructor runs on one thread, so IDs are taken from m_nSN here without
                // m_hSyncSn; items get consecutive IDs starting at 0 in list order.
                int snTemp = 0;
                for (int i = 0; i < this._BackupList.Count; i++)
                {
                    // At int.MaxValue the counter restarts at 0 and that call hands out 0, so
                    // after a wrap an ID can repeat one still held by a live sequence.
                    if (m_nSN == int.MaxValue)
                        snTemp = m_nSN = 0;
                    else
                        snTemp = m_nSN++;
                    SeqStepsCallInfo seq = new SeqStepsCallInfo(snTemp, this._BackupList[i]);
                    seq.NorLog = m_fpLogNormal;
                    seq.WrnLog = m_fpLogWarning;
                    seq.ErrLog = m_fpLogError;
                    this._BackupList[i].Data = seq;
                }
            }
        }

        /// <summary>
        /// Release all sequences and it's internal managed resource.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            //dispose local unmanaged data and call inherited version
            base.Dispose(disposing);

            //release extra
            if (m_UsrCfgSeq != null)
            {
                m_UsrCfgSeq.Dispose();
                m_UsrCfgSeq = null;
            }
        }
        #endregion

        #region Protected overloads for internal buffer allocating

        /// <summary>
        /// Creates a new sequence with the next serial ID for the given item shell.
        /// </summary>
        /// <param name="itemShell">Item shell object depend on</param>
        /// <returns>Returns false only if the item shell is NULL.</returns>
        protected override bool AllocateItemData(DataQueueItem<SeqStepsCallInfo> itemShell)
        {
            if (itemShell == null)
                return false;

            //serial number is the unique key
            int snTemp = 0;
            // AllocateItemData can run from any thread that grows the pool, so taking the next ID
            // is serialized on m_hSyncSn.
            Monitor.Enter(m_hSyncSn);
            try
            {
                // Same wrap rule as the constructor: at int.MaxValue the counter resets and this
                // call gets 0.
                if (m_nSN == int.MaxValue)
                    snTemp = m_nSN = 0;
                else
                    snTemp = m_nSN++;
            }
            finally { Monitor.Exit(m_hSyncSn); }
            SeqStepsCallInfo seq = new SeqStepsCallInfo(snTemp, itemShell);
            seq.NorLog = m_fpLogNormal;
            seq.WrnLog = m_fpLogWarning;
            seq.ErrLog = m_fpLogError;
            itemShell.Data = seq;
            return true;
        }
        #endregion

        #region Specific management methods for resource

        /// <summary>
        /// Searching pool to return item which has given serial ID.
        /// </summary>
        /// <param name="sn">Serial ID to search.</param>
        /// <returns></returns>
        public SeqStepsCallInfo GetFromID(int sn)
        {
            // A linear scan over every item; returns the first match, so a repeated ID after
            // wrap-around yields the earlier item.
            if (_bDisposing || _bDisposed || _BackupList == null)
                return null;
            for (int i = 0; i < _BackupList.Count; i++)
            {
                if (_BackupList[i] != null && _BackupList[i].Data != null)
                {
                    SeqStepsCallInfo seq = _BackupList[i].Data;
                    if (seq.ID == sn)
                        return seq;
                }
            }
            return null;
        }

        /// <summary>
        /// Searching pool to return item which has given specified its name.
        /// </summary>
        /// <param name="str">Name to search.</param>
        /// <returns></returns>
        public SeqStepsCallInfo GetFromName(string str)
        {
            // An empty or null name never matches, even if a sequence has an empty name.
            if (_bDisposing || _bDisposed || _BackupList == null || string.IsNullOrEmpty(str))
                return null;
            for (int i = 0; i < _BackupList.Count; i++)
            {
                if (_BackupList[i] != null && _BackupList[i].Data != null)
                {
                    SeqStepsCallInfo seq = _BackupList[i].Data;
                    // Names compare with ordinal, case-sensitive equality; the first match wins.
                    if (seq.Name == str)
                        return seq;
                }
            }
            return null;
        }

        /// <summary>
        /// Deep duplicates source to self default user configure sequence.
        /// </summary>
        /// <param name="src">
        /// Source used to adopt duplication for default sequence info.
        /// </param>
        /// <returns>Returns if successful.</returns>
        public bool Copy(SeqStepsCallInfo src)
        {
            if (_bDisposing || _bDisposed || src == null || m_UsrCfgSeq == null)
                return false;
            // The default sequence is cleared before copying, so a failed step duplication leaves
            // it empty rather than half filled.
            m_UsrCfgSeq.Clear();
            // A source with no step list counts as success and leaves the default sequence empty.
            if (src.Steps == null)  //as a copy of null 
                return true;
            for (int i = 0; i < src.Steps.Count; i++)
            {
                // Null steps in the source are skipped, so the copy can hold fewer steps than the
                // source.
                if (src.Steps[i] != null)
                {
                    SeqClassCreatedStepCallInfo step = SeqClassCreatedStepCallInfo.Duplicate(src.Steps[i]);
                    if (step == null)
                    {
                        m_UsrCfgSeq.Clear();
                        return false;
                    }
                    m_UsrCfgSeq.Add(step);
                }
            }
            return true;
        }

        /// <summary>
        /// Apply all sequences with duplication of given source.
        /// </summary>
        /// <param name="src">
        /// Source used to adopt duplication for new sequence info.
        /// </param>
        /// <returns>Returns if successful.</returns>
        public bool ApplyAllSequences(SeqStepsCallInfo src)
        {
            if (_bDisposing || _bDisposed)
                return false;
            if (src == null)
                return false;
            bool bRet = true;

            bool bLocked = false;
            // Only one configuration pass runs at a time; a second caller returns false at once
            // rather than waiting.
            if (m_bConfig)  //quit if already in configuration
                return false;
            // A zero timeout means a call that loses the race for m_hSyncConfig fails immediately.
            if (!Monitor.TryEnter(m_hSyncConfig, 0))
                return false;
            try
            {
                m_bConfig = true;
                if (!_bDisposing && !_bDisposed && _BackupList != null)
                {
                    // The pool's shared wait handle is tried without waiting; if another thread
                    // holds it nothing is changed and false is returned.
                    if (!_Sync.WaitOne(0, true))
                        bRet = false;
                    else
                        bLocked = true;
                    if (bLocked)
                    {
                        bool bNeedBack = false;
                        for (int i = 0; i < _BackupList.Count; i++)
                        {
                            if (_BackupList[i] != null)
                            {
                                SeqStepsCallInfo seq = _BackupList[i].Data;
                                if (seq != null)
                                {
                                    // Every sequence is cleared before duplication, so an empty
                                    // source clears all members.
                                    seq.Clear();
                                    if (src.Steps != null && src.Steps.Count > 0)
                                    {
                                        //quit directly if there might have backup needed
                                        if (bNeedBack)
                                            break;

                                        //start duplication
                                        for (int j = 0; j < src.Steps.Count; j++)
                                        {
                                            SeqClassCreatedStepCallInfo step = SeqClassCreatedStepCallInfo.Duplicate(src.Steps[j]);
                                            if (step == null)
                                            {
                                                bNeedBack = true;
                                                break;
                                            }
                                            seq.Add(step);
                                        }

                                        //clear anyway needing back
                                        if (bNeedBack)
                                            seq.Clear();
                                    }
                                }
                            }
                        }

                        //error and back
                        if (bNeedBack)
                        {
                            // On any failure all sequences are cleared, so the pool is never left
                            // with only some members configured.
                            bRet = false;
                            for (int i = 0; i < _BackupList.Count; i++)
                            {
                                if (_BackupList[i] != null && _BackupList[i].Data != null)
                                    _BackupList[i].Data.Clear();
                            }
                        }
                        // Released only when acquired above, so the handle count stays balanced.
                        _Sync.Release();
                    }
                }
                // Not reset inside the finally, so an exception thrown during duplication leaves
                // m_bConfig true and later calls return false.
                m_bConfig = false;
            }
            finally { Monitor.Exit(m_hSyncConfig); }

            return bRet;
        }

        /// <summary>
        /// Apply all sequences with duplication of default sequence.
        /// </summary>
        /// <returns>Returns if successful.</returns>
        public bool ApplyAllSequences()
        {
            if (_bDisposing || _bDisposed)
                return false;
            if (m_UsrCfgSeq == null)
                return false;
            // Copies the default sequence into every pool member; edit it through DefaultSeq or
            // Copy first.
            return ApplyAllSequences(m_UsrCfgSeq);
        }

        #endregion

        #region Private implementation

        private int m_nSN;
        private SeqStepsCallInfo m_UsrCfgSeq;
        private string m_strGivenNm;
        private LogNormalHandler m_fpLogNormal;     //normal log handler
        private LogWarningHandler m_fpLogWarning;   //handler for warning log. It can be NULL.
        private LogErrorHandler m_fpLogError;       //handler for error log. It can be NULL.

        //syncs
        private object m_hSyncSn = new object();
        private object m_hSyncConfig = new object();
        private bool m_bConfig;

        #endregion
    }
}
