using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix
{
    /// <summary>
    /// Request resetting the bank password tied to an EFIN, using the prior and current year
    /// tables.
    /// </summary>
    [ProtoContract]
    public class ResetBankPasswordRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType
        {
            get
            {
                return APIRequestType.ResetBankPasswordRequest;
            }
        }

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix<ResetBankPasswordRequest>(s, this, PrefixStyle.Base128);
        }

        /// <summary>
        /// Electronic Filing Identification Number
        /// </summary>
        [ProtoMember(1)]
        public string EFIN
        {
            get;
            set;
        }

        /// <summary>
        /// Already present eFin and EIN on the serial key string
        /// </summary>
        [ProtoMember(2)]
        public string ClientID
        {
            get;
            set;
        }

        /// <summary>
        /// The table name of the prior year
        /// </summary>
        [ProtoMember(3)]
        public string PriorTableName
        {
            get;
            set;
        }

        /// <summary>
        /// The current table name
        /// </summary>
        [ProtoMember(4)]
        public string CurrentTableName
        {
            get;
            set;
        }
    }
}
