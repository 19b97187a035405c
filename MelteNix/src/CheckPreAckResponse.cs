/*
 * Response to a CheckPreAckRequest: a PreAckStatus plus a text Message, written as one Base128
 * length-prefixed protobuf message and merged back into the instance on load.
 */
using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix
{
    [ProtoContract]
    public class CheckPreAckResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)]
        public PreAckStatus Status;

        [ProtoMember(2)]
        public string Message;

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix<CheckPreAckResponse>(s, this, PrefixStyle.Base128);
        }
    }
}
