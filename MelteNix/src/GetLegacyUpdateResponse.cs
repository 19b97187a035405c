/*
 * The response holds a file path and a file name as two separate strings. It is streamed as one
 * Base128 length-prefixed protobuf message and merged into the instance when loaded.
 */
using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix
{
    [ProtoContract]
    public class GetLegacyUpdateResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)]
        public string sFilePath;

        [ProtoMember(2)]
        public string sFileName;

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix<GetLegacyUpdateResponse>(s, this, PrefixStyle.Base128);
        }
    }
}
