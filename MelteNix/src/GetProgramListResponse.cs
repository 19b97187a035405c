/*
 * The response lists one installer path string per product, fifteen in all under tags 1 to 15,
 * plus a status string under tag 16. A path left null is absent from the stream. Because loading
 * merges, an absent path keeps whatever value the object already held.
 */
using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix
{
    [ProtoContract]
    public class GetProgramListResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)]
        public string sWintaxInstallerPath;

        [ProtoMember(2)]
        public string sCorpInstallerPath;

        [ProtoMember(3)]
        public string sS_CorpInstallerPath;

        [ProtoMember(4)]
        public string sPartnershipInstallerPath;

        [ProtoMember(5)]
        public string sFiduciaryInstallerPath;

        [ProtoMember(6)]
        public string sAssetManagerInstallerPath;

        [ProtoMember(7)]
        public string sEstateInstallerPath;

        [ProtoMember(8)]
        public string sGiftInstallerPath;

        [ProtoMember(9)]
        public string sExemptInstallerPath;

        [ProtoMember(10)]
        public string sProformaInstallerPath;

        [ProtoMember(11)]
        public string sDocarkInstallerPath;

        [ProtoMember(12)]
        public string sWinpayInstallerPath;

        [ProtoMember(13)]
        public string sGeneralLedgerInstallerPath;

        [ProtoMember(14)]
        public string sAccumulatorInstallerPath;

        [ProtoMember(15)]
        public string sMoneyManagerInstallerPath;

        /// <summary>
        /// Tags 1 to 15 take a one-byte key on the wire and tag 16 takes two, so adding further
        /// tags after it leaves the existing encoding unchanged.
        /// </summary>
        [ProtoMember(16)]
        public string status;

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix <GetProgramListResponse>(s, this, PrefixStyle.Base128);
        }
    }
}
