/*
 * A request for ack counts, keyed by a tax year, an EFIN and a station, all sent as strings. It
 * streams with a Base128 length prefix and reports GetAckCountRequest as its RequestType.
 */
using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix
{
    [ProtoContract]
    public class GetAckCountRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType
        {
            get
            {
                return APIRequestType.GetAckCountRequest;
            }
        }

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix<GetAckCountRequest>(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        /// <summary>
        /// Kept as a string rather than a number, so the value reaches the other end exactly as the
        /// sender formatted it.
        /// </summary>
        [ProtoMember(1)]
        public string TaxYear
        {
            get;
            set;
        }

        [ProtoMember(2)]
        public string EFIN
        {
            get;
            set;
        }

        [ProtoMember(3)]
        public string Station
        {
            get;
            set;
        }
    }
}
