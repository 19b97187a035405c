/*
 * Serializes a named position, made of a page index and an offset within that page, to and from a
 * stream through Streamer.
 */
using System.IO;

namespace BaseLibrary
{
    public class PagedFileStreamBookMark
    {
        public string BookMarkName;
        public int PageIndex;
        public int Position;

        public void SaveToStream(Stream stream)
        {
            stream.Write(BookMarkName);
            stream.Write(PageIndex);
            stream.Write(Position);
        }
        public void LoadFromStream(Stream stream)
        {
            // Fields are read in the order SaveToStream writes them, so the two methods must
            // change together.
            BookMarkName = Streamer.ReadString(stream);
            PageIndex = Streamer.ReadInt32(stream);
            Position = Streamer.ReadInt32(stream);
        }
    }

}
