/*
 * A response carrying a single ResetBankPasswordStatus, written as one Base128 length-prefixed
 * protobuf message.
 */
using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix
{
    [ProtoContract]
    public class ResetBankPasswordResponse : APIResponseObject, IStreamable
    {
        /// <summary>
        /// Sent as its integer value, Failed = 0 through Error = 3; because Failed is the default,
        /// a fresh instance reads as Failed until a status arrives.
        /// </summary>
        public enum ResetBankPasswordStatus
        {
            Failed,
            NotFound,
            Success,
            Error
        }

        [ProtoMember(1)] 
        public ResetBankPasswordStatus Status;

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix<ResetBankPasswordResponse>(s, this, PrefixStyle.Base128);
        }
    }
}
