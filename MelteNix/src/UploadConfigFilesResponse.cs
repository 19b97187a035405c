/*
 * A response with no fields of its own, written and read as a Base128 length-prefixed protobuf
 * message.
 */
using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix
{
    [ProtoContract]
    public class UploadConfigFilesResponse : APIResponseObject, IStreamable
    {
        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix<UploadConfigFilesResponse>(s, this, PrefixStyle.Base128);
        }
    }
}
