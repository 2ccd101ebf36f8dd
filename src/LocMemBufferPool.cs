/*
 * Pools LocMemBuffer items that all share the w, h and f given to the constructor: the constructor
 * fills each entry already in _BackupList, and AllocateItemData gives any item shell passed to it
 * a new buffer of that size.
 */
using CALDAZA.VCF35.Memory;
using CALDAZA.VCF35.Async;

namespace CALDAZA.VCF35.ResourceMgr
{
    public class LocMemBufferPool : DataQueuePool<LocMemBuffer>
    {
        private int m_nImgW;
        private int m_nImgH;
        private int m_nImgF;
        public LocMemBufferPool(int w, int h, int f,int count,bool bIntelligentMgr)
            : base(count,bIntelligentMgr)
        {
            m_nImgW = w;
            m_nImgH = h;
            m_nImgF = f;
            if (_BackupList != null)
            {
                for (int i = 0; i < _BackupList.Count; i++)
                {
                    if (_BackupList[i] != null)
                    {
                        // The int arguments are cast to uint, so a negative value becomes a very
                        // large unsigned size.
                        _BackupList[i].Data = new LocMemBuffer((uint)w, (uint)h, (uint)f);
                    }
                }
            }   
        }

        protected override bool AllocateItemData(DataQueueItem<LocMemBuffer> itemShell)
        {
            if (itemShell == null) return false;
            itemShell.Data = new LocMemBuffer((uint)m_nImgW, (uint)m_nImgH, (uint)m_nImgF);
            if (itemShell.Data != null) return true;
            return false;
        }
    };
}
