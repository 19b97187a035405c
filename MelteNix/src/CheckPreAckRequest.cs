using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix
{
    /// <summary>
    /// Request checking a preparer's standing before acknowledgement processing for one tax year
    /// and government.
    /// </summary>
    [ProtoContract]
    public class CheckPreAckRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType
        {
            get
            {
                return APIRequestType.CheckPreAckRequest;
            }
        }

        /// <summary>
        /// Client unique code
        /// Taxprep Service Provider Social Security Number
        /// </summary>
        [ProtoMember(1)]
        public string TPSSN { get; set; }

        /// <summary>
        /// The current tax year
        /// </summary>
        [ProtoMember(2)]
        public string TaxYear { get; set; }

        /// <summary>
        /// Defaults to "FED" when the caller leaves it unset, so only non-federal checks need to
        /// set it.
        /// </summary>
        [ProtoMember(3)]
        public string GovCode { get; set; } = "FED";

        /// <summary>
        /// Bank Identifier.Default to null if the client can't obtain the value
        /// </summary>
        [ProtoMember(4)]
        public string Bank { get; set; }

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix<CheckPreAckRequest>(s, this, PrefixStyle.Base128);
        }
    }
}
