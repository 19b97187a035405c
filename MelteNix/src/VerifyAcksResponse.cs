/*
 * The response holds a ResponseCode and a free-text ResponseString. It is written as one Base128
 * length-prefixed protobuf message and merged into the instance when loaded.
 */
using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix
{
    [ProtoContract]
    public class VerifyAcksResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)]
        public string ResponseString;

        [ProtoMember(2)]
        public APIResponseCode ResponseCode;

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix <VerifyAcksResponse>(s, this, PrefixStyle.Base128);
        }
    }
}
