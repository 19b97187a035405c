/*
 * The response returns a file path and a message string for a schema request. It is streamed with
 * a Base128 length prefix and merged into the instance on load.
 */
using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix
{
    [ProtoContract]
    public class GetSchemaResponse : APIResponseObject, IStreamable
    {
        public enum ResetBankPasswordStatus
        {
            Failed,
            NotFound,
            Success
        }

        [ProtoMember(1)]
        public string FilePath;

        [ProtoMember(2)]
        public string Message;

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }
    }
}
