/*
 * A request carrying a client id, an sTempVersion string and a long tax year, all as strings. It
 * is written as one Base128 length-prefixed protobuf message and reports GetLegacyUpdateRequest as
 * its RequestType.
 */
using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix
{
    [ProtoContract]
    public class GetLegacyUpdateRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType
        {
            get
            {
                return APIRequestType.GetLegacyUpdateRequest;
            }
        }

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        [ProtoMember(1)]
        public string sClientID { get; set; }

        [ProtoMember(2)]
        public string sTempVersion { get; set; }

        /// <summary>
        /// The year and version are sent as text, with no parsing or range check in this class.
        /// </summary>
        [ProtoMember(3)]
        public string sLongTaxYear { get; set; }
    }
}
