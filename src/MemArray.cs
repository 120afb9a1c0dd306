namespace LordeNo
{
    /// <summary>
    /// Paged memory: pages of pageSize bytes in one block, indexed [offset, page].
    /// </summary>
    public class MemArray
    {
        private readonly byte[] Data;
        private readonly int PageSize;

        public MemArray(int pageSize, int pages)
        {
            PageSize = pageSize;
            Data = new byte[pageSize * pages];
        }

        public byte this[int offset, int page]
        {
            get { return Data[page * PageSize + offset]; }
            set { Data[page * PageSize + offset] = value; }
        }
    }
}
