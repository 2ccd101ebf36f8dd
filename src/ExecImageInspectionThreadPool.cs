/*
 * Dispatches queued image-inspection jobs to pooled worker threads, holding them back while total
 * processor load is high. Dispatching runs a state machine until the terminating flag is set: it
 * reads the processor-time counter, waits on the pool event when the job queue is empty, samples
 * load over several intervals when it is above the threshold, and otherwise takes one job. Each
 * job is taken from the queue under _BinSem and passed to CheckJobContext, which attaches image
 * buffers, loading files into pool buffers where needed, before a worker thread runs it. Jobs that
 * cannot get a pool buffer go back to the end of the queue, while jobs with an unusable context or
 * unreadable files are disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.IO;
using CALDAZA.VCF35.Memory;
using CALDAZA.VCF35.Async;
using CALDAZA.VCF35.Sequence;

namespace CALDAZA.VCF35.ResourceMgr
{
    /// <summary>
    /// States of the Dispatching loop; UCT has no case of its own and reaches GetCurrCpuUtilization
    /// through the default branch.
    /// </summary>
    internal enum JobExecDispatchingSM
    {
        UCT = 0,
        GetCurrCpuUtilization = 1,
        IdlePolling = 2,
        DoDispatching = 3,
        PollCpuUtilizationBeg = 4,
        PollCpuUtilization = 5,
    };

    public class ExecImageInspectionThreadPool : MTProcessingThreadDispatcher
    {
        // Tools
        private LocMemBufferPool m_refMP;
        /// <summary>
        /// Load percentage above which dispatching is delayed; it is not consulted when
        /// IgnoreDispatchingCtrl is set.
        /// </summary>
        private double m_dfCpuUtilThreshold = 80; //%
        /// <summary>
        /// Longest wait on the pool event in IdlePolling before load and queue are checked again;
        /// the property turns negative values into 0.
        /// </summary>
        private int m_nDispatcherIdleTimeoutMS = 1000; //ms
        private bool m_bIgnoreRule = false;
        private int m_nPollingCheckInterval = 200; //poll CPU load info. every PollingCheckInterval ms
        private int m_nPollingCheckCount = 3; //number of CPU load samples taken before deciding whether to dispatch the next job.
        /// <summary>
        /// With the defaults, CheckJobContext asks the buffer pool up to 20 times and sleeps 100 ms
        /// after each miss, so one image waits about 2 seconds at most before the job is requeued.
        /// </summary>
        private int m_nBuffAllocRetryMax = 20; // for waiting mp buffer retry
        private int m_nBuffAllocWaitRetryMs = 100; // for waiting mp buffer retry.

        //Log Handler
        private LogNormalHandler m_fpLogNormal = null;
        private LogWarningHandler m_fpLogWarning = null;
        private LogErrorHandler m_fpLogError = null;

        //properties
        public double CPUUtilizationThreshold { set { m_dfCpuUtilThreshold = value; } get { return m_dfCpuUtilThreshold; } }
        public int DispatchingIdleTimeout { get { return m_nDispatcherIdleTimeoutMS; } set { m_nDispatcherIdleTimeoutMS = value <= 0 ? 0 : value; } }
        public bool IgnoreDispatchingCtrl { set { m_bIgnoreRule = value; } get { return m_bIgnoreRule; } }
        public int PollingCpuLoadInterval { get { return m_nPollingCheckInterval; } set { m_nPollingCheckInterval = value; } }
        /// <summary>
        /// Values of zero or less become 1, so a polling round always needs at least one check
        /// before it decides.
        /// </summary>
        public int PollingCpuLoadCount { get { return m_nPollingCheckCount; } set { m_nPollingCheckCount = value <= 0 ? 1 : value; } }

        //construct/destruct
        public ExecImageInspectionThreadPool(LocMemBufferPool mpool, int nPoolSize, string strName, LogNormalHandler logNorm, LogWarningHandler logWarn, LogErrorHandler logErr)
            : base(nPoolSize, 0, true, strName)
        {
            m_refMP = mpool;
            this.m_fpLogNormal = logNorm;
            this.m_fpLogWarning = logWarn;
            this.m_fpLogError = logErr;
        }

        /// <summary>
        /// Returns at once, without marking itself alive, if the pool or its event is missing;
        /// otherwise loops through JobExecDispatchingSM states until _bTerminating is set.
        /// </summary>
        protected override void Dispatching()
        {
            if(_ThreadPool == null || _ThreadPool.Event == null) 
            {
                return;
            }

            // Cleared only when the loop ends normally; when the ExecJob failure throws, it stays
            // true.
            _bDispatchingTAlive = true;
            JobExecDispatchingSM nState = JobExecDispatchingSM.UCT;
            // Total processor time over all CPUs; a PerformanceCounter's first NextValue returns
            // 0, so the first reading does not start a polling round.
            PerformanceCounter cpuCounter = new PerformanceCounter();
            cpuCounter.CategoryName = "Processor";
            cpuCounter.CounterName = "% Processor Time";
            cpuCounter.InstanceName = "_Total";

            float fCpuUtilization = 0;
            DateTime t0 = DateTime.Now;
            // State of one polling round, reset in PollCpuUtilizationBeg: checks done, checks that
            // saw low load, and the running sum and count of all 20 ms samples.
            int nCheckCount = 0, nExpectedCount = 0;
            double dfCpuCount = 0;  uint nCpuTimes = 0;
            while (_bTerminating == false)
            {
                switch (nState)
                {
                    default:
                        {
                            nState = JobExecDispatchingSM.GetCurrCpuUtilization;
                        }
                        break;

                    case JobExecDispatchingSM.GetCurrCpuUtilization:
                        {
                            fCpuUtilization = cpuCounter.NextValue();
                            // An empty queue goes to IdlePolling whatever the load; with jobs
                            // waiting, IgnoreDispatchingCtrl or a load at or below the threshold
                            // dispatches at once and a higher load starts a polling round.
                            if (_JobQ.Count <= 0)
                            {
                                nState = JobExecDispatchingSM.IdlePolling;
                            }
                            else
                            {
                                if (m_bIgnoreRule == true)
                                {
                                    nState = JobExecDispatchingSM.DoDispatching;
                                }
                                else
                                    nState = fCpuUtilization > m_dfCpuUtilThreshold ? JobExecDispatchingSM.PollCpuUtilizationBeg : JobExecDispatchingSM.DoDispatching;
                            }
                        }
                        break;

                    case JobExecDispatchingSM.IdlePolling:
                        {
                            // Waits for the pool event or the idle timeout, whichever comes first;
                            // either way the next state rereads load and queue length.
                            bool bSyncEvent = _ThreadPool.Event.WaitOne(m_nDispatcherIdleTimeoutMS, true);
                            if (bSyncEvent)
                            {
                                // Clears the signal so that a later idle wait blocks until the
                                // event is set again.
                                _ThreadPool.Event.Reset();
                            }
                            nState = JobExecDispatchingSM.GetCurrCpuUtilization;
                        }
                        break;

                    case JobExecDispatchingSM.PollCpuUtilizationBeg:
                        {
                            t0 = DateTime.Now;
                            nCheckCount = nExpectedCount = 0;
                            dfCpuCount = 0;  nCpuTimes = 0;
                            nState = JobExecDispatchingSM.PollCpuUtilization;
                        }
                        break;

                    case JobExecDispatchingSM.PollCpuUtilization:
                        {
                            // Samples every 20 ms so the average covers the whole round, while a
                            // check is counted only once more than PollingCpuLoadInterval ms have
                            // passed since t0.
                            Thread.Sleep(20);
                            fCpuUtilization = cpuCounter.NextValue();
                            dfCpuCount += fCpuUtilization; nCpuTimes++;
                            TimeSpan ts = DateTime.Now - t0;
                            if (ts.TotalMilliseconds > m_nPollingCheckInterval)
                            {
                                nCheckCount++;
                                // Only the sample taken at the check moment decides whether this
                                // check counts as low load.
                                if (fCpuUtilization < m_dfCpuUtilThreshold)
                                    nExpectedCount++;

                                // Share of the required checks that saw low load so far; with 3
                                // required checks, 1 low gives 33.3 and 2 low give 66.7, so at
                                // least 2 of 3 are needed to reach 50.
                                double dfCorrectPercent = m_nPollingCheckCount <= 0 ? 0 : (double)nExpectedCount / m_nPollingCheckCount;
                                dfCorrectPercent *= 100;
                                if (nCheckCount >= m_nPollingCheckCount)
                                {
                                    dfCpuCount = nCpuTimes == 0 ? 0 : dfCpuCount / nCpuTimes;
                                    // After the last check, dispatch if at least half were low or
                                    // the average of every 20 ms sample is below threshold;
                                    // otherwise reread load, which starts a new round if it is
                                    // still high.
                                    nState = dfCorrectPercent >= 50 || dfCpuCount < m_dfCpuUtilThreshold ? JobExecDispatchingSM.DoDispatching : JobExecDispatchingSM.GetCurrCpuUtilization;
                                }
                                else
                                {
                                    // Early exit: with 3 required checks, two low checks give 66.7
                                    // percent and 2 > 1.5, so the job is dispatched without the
                                    // third check; t0 restarts the interval for the next check.
                                    nState = dfCorrectPercent >= 50 && nCheckCount > m_nPollingCheckCount * 0.5 ? JobExecDispatchingSM.DoDispatching : nState;
                                    t0 = DateTime.Now;
                                }
                            }
                        }
                        break;

                    case JobExecDispatchingSM.DoDispatching:
                        {
                            MTProcessingJob job = null;
                            MTProcessingThreadItem thread = null;
                            // Set before the branches so that a job dropped or requeued by
                            // CheckJobContext simply leads back to reading load.
                            nState = JobExecDispatchingSM.GetCurrCpuUtilization;

                            //get a thread to execute
                            if (_ThreadPool.AvailableCount <= 0)
                            {
                                // No free worker: the job stays queued and the loop waits in
                                // IdlePolling for the pool event.
                                nState = JobExecDispatchingSM.IdlePolling;
                            }
                            //get job
                            else if( _BinSem.WaitOne() )
                            {
                                try
                                {
                                    // The count is checked again under _BinSem; an empty queue
                                    // yields null and nothing is dispatched.
                                    job = _JobQ.Count <= 0 ? null : _JobQ.Dequeue();
                                    _nDbgCount--;
                                }
                                finally
                                {
                                    // Released before CheckJobContext, which may sleep waiting for
                                    // buffers and takes _BinSem itself when it requeues a job.
                                    _BinSem.Release();
                                }
                                // True only when every image has a buffer; false means the job was
                                // either disposed or put back in the queue.
                                if(job != null && CheckJobContext(_BinSem,m_refMP,ref job,_JobQ))
                                {
                                    // May still be null despite the AvailableCount check; that
                                    // case requeues the job below.
                                    thread = _ThreadPool.Dequeue();
                                    
                                    if (_bTerminating == false)
                                    {
                                        if (thread == null)
                                        {
                                            _BinSem.WaitOne();
                                            try
                                            {
                                                // Requeued at the tail; the buffers CheckJobContext
                                                // attached stay with the job, so the next check
                                                // reuses them without reading the files again.
                                                _JobQ.Enqueue(job);
                                                _nDbgCount++;
                                            }
                                            finally
                                            {
                                                _BinSem.Release();
                                            }
                                            nState = JobExecDispatchingSM.IdlePolling;
                                        }
                                        else if (thread.ExecJob(job) == false) // go!
                                        {
                                            _BinSem.WaitOne();
                                            try
                                            {
                                                _JobQ.Enqueue(job);
                                                _nDbgCount++;
                                            }
                                            finally
                                            {
                                                _BinSem.Release();
                                            }
                                            // Disposed here because the throw skips the disposal
                                            // after the loop; the job is already back in the queue
                                            // when the exception leaves Dispatching.
                                            cpuCounter.Dispose();
                                            throw new Exception("MTProcessingThreadDispatcher/Dispatching: a thread cannot accept a new job! ");
                                        }
                                    }
                                    else
                                    {
                                        // Terminating: the job is dropped, which frees its buffers,
                                        // and the worker goes back to the pool.
                                        if (thread != null) _ThreadPool.Enqueue(thread);
                                        job.Dispose();
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            cpuCounter.Dispose();
            _bDispatchingTAlive = false;
        }

        /// <summary>
        /// Gives every non-null image in the job's MTProcessedImages context a Buffer, either from
        /// its existing BufferOwner or by loading its file into a buffer from mp. On false, job is
        /// null after disposal, or still set if it was put back into q under sync.
        /// </summary>
        private bool CheckJobContext(Semaphore sync, LocMemBufferPool mp, ref MTProcessingJob job, Queue<MTProcessingJob> q)
        {
            if( job == null ) return false;
            MTProcessedImages processedImages = job.Context as MTProcessedImages;
            // Any context other than a non-empty MTProcessedImages array cannot be run, so the job
            // is disposed.
            if (processedImages == null || processedImages.Images == null || processedImages.Images.Length <= 0)
            {
                job.Dispose();
                job = null;
                return false;
            }

            // check add load image buffer data
            {
                // Set if any image has neither a buffer nor an owner and so must be read from its
                // file, which requires a buffer pool.
                bool bNeedReload = false;
                for (int i = 0; i < processedImages.Images.Length; i++)
                {
                    if (processedImages.Images[i] != null)
                    {
                        if (processedImages.Images[i].Buffer == null && processedImages.Images[i].BufferOwner == null
                            && bNeedReload == false)
                        {
                            bNeedReload = true;
                            break;
                        }
                    }
                }
                // can't continue if tools not exist.
                if (bNeedReload == true && mp == null)
                {
                    job.Dispose();
                    job = null;
                    return false;
                }

                // Marks images given a pool buffer in this call, so an allocation failure returns
                // only those and leaves buffers attached earlier in place.
                bool[] bFlgItemAllocated = new bool[processedImages.Images.Length];
                bool bLoadError = false;
                bool bRetryAllocFailed = false;
                for (int i = 0; i < processedImages.Images.Length; i++)
                {
                    if (processedImages.Images[i] != null && processedImages.Images[i].Buffer == null)
                    {
                        if (processedImages.Images[i].BufferOwner != null)
                        {
                            // An owner without a Buffer reference is reused by pointing Buffer at
                            // its data, with no file read.
                            processedImages.Images[i].Buffer = processedImages.Images[i].BufferOwner.Data;
                            continue;
                        }
                        // A missing file is not retried: the job is disposed instead of requeued.
                        if (string.IsNullOrEmpty(processedImages.Images[i].FilePath) || File.Exists(processedImages.Images[i].FilePath) == false)
                        {
                            if (m_fpLogWarning != null) m_fpLogWarning(50, string.Format("[{0}::CheckJobContext] file error, cannot reload from file.", _ThreadPool.IDName));
                            bLoadError = true;
                            break;
                        }

                        DataQueueItem<LocMemBuffer> item = null;
                        for (int k = 0; k < m_nBuffAllocRetryMax; k++) // retry to get valid buffer
                        {
                            item = mp.Get();
                            if (item != null) break;
                            // On dispose or shutdown the wait stops with item still null, so
                            // bRetryAllocFailed is also set; since that flag is checked first, the
                            // job is requeued rather than disposed.
                            if (_bDisposing || _bDisposed || _bTerminating)
                            {
                                bLoadError = true;
                                break;
                            }
                            System.Threading.Thread.Sleep(m_nBuffAllocWaitRetryMs);
                        }
                        if (item == null)
                        {
                            bRetryAllocFailed = true;
                            break;
                        }
                        // A failed read returns this buffer to its pool at once; buffers loaded
                        // for earlier images stay attached when the job is disposed below.
                        if (item.Data.LoadBinData(processedImages.Images[i].FilePath) == false)
                        {
                            item.Back2Owner();
                            item = null;
                            bLoadError = true;
                            break;
                        }
                        processedImages.Images[i].BufferOwner = item;
                        processedImages.Images[i].Buffer = item.Data;
                        bFlgItemAllocated[i] = true;
                    }
                }
                // An empty pool leads to another attempt later: buffers taken in this call go back
                // to the pool for other jobs, and the job is queued again at the tail.
                if (bRetryAllocFailed != false)
                {
                    for (int i = 0; i < processedImages.Images.Length; i++)
                    {
                        if (bFlgItemAllocated[i] == true && processedImages.Images[i].BufferOwner != null)
                        {
                            processedImages.Images[i].BufferOwner.Back2Owner();
                            processedImages.Images[i].BufferOwner = null;
                            processedImages.Images[i].Buffer = null;
                        }
                    }

                    // recover job for re-run.
                    if (sync != null) sync.WaitOne();
                    q.Enqueue(job);
                    _nDbgCount++;
                    if (sync != null) sync.Release();
                    return false;
                }
                if (bLoadError == true)
                {
                    job.Dispose();
                    job = null;
                    return false;
                }
            }
            return true;
        }
    };
}
