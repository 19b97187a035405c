/*
 * Describes one stored page (file offset, raw and stored sizes, SHA-1 of the raw bytes, optional
 * name) and writes or reads it as one entry of the page table.
 */
using System.IO;

namespace BaseLibrary
{
    public class PagedFileStreamPageInfo
    {
        public int PageIndex;
        public long Position;
        public int RawLength;
        public int CookedLength;
        public byte[] Hash;
        public string PageName;

        public void SaveToStream(Stream stream)
        {
            // PageIndex is not written; the reader sets it from the entry's place in the table.
            stream.Write(Position);
            stream.Write(RawLength);
            stream.Write(CookedLength);
            stream.Write(Hash);
            bool hasPageName = (PageName != null);
            // The flag comes before the name so that a null name can be told apart when read back.
            stream.Write(hasPageName);

            if (hasPageName)
            {
                stream.Write(PageName);
            }
        }
        public void LoadFromStream(Stream stream)
        {
            Position = stream.ReadLongStream();
            RawLength = stream.ReadInt32Stream();
            CookedLength = stream.ReadInt32Stream();
            Hash = stream.ReadByteArrayStream();
            bool hasPageName = stream.ReadBoolStream();
            if (hasPageName)
            {
                // When the flag is false, PageName is left untouched, which on a new instance
                // means null.
                PageName = stream.ReadStringStream();
            }
        }
    }
}
