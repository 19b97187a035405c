/*
 * Lets an object write itself to a stream and read itself back from one.
 */
using System.IO;

namespace BaseLibrary
{
    public interface IStreamable
    {
        void SaveToStream(Stream s);
        void LoadFromStream(Stream s);
    }
}
