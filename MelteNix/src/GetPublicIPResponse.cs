/*
 * The response reports a public IP address and port as strings, together with a DateTime stamp. It
 * is streamed as one Base128 length-prefixed protobuf message.
 */
using ProtoBuf;
using BaseLibrary;
using System;
using System.IO;

namespace MelteNix
{
    [ProtoContract]
    public class GetPublicIPResponse : APIResponseObject, IStreamable
    {
        public enum ResetBankPasswordStatus
        {
            Failed,
            NotFound,
            Success
        }

        [ProtoMember(1)]
        public string PublicIP;

        /// <summary>
        /// A string rather than an integer, so it is passed through exactly as the sender wrote it.
        /// </summary>
        [ProtoMember(2)]
        public string Port;

        [ProtoMember(3)]
        public DateTime TimeStamp;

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
