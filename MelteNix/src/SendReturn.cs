/*
 * Defines the payloads for sending a bank product table and for sending a tax return, each paired
 * with a response holding a success flag and a message. All four classes use the same
 * length-prefixed protobuf-net save and merge-on-load pair as the other API payloads.
 * BankProductRequest keeps its table in a private serialized byte array, so callers set and read
 * the table only through SerializeTable and DeserializeTable. SendTaxReturnRequest carries its
 * return fields and a byte array as plain properties.
 */
using System;
using System.Data;
using System.IO;
using BaseLibrary;
using ProtoBuf;
using ProtoBuf.Data;

namespace MelteNix
{
    [ProtoContract]
    public class BankProductRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType => APIRequestType.BankProductRequest;

        /// <summary>
        /// protobuf-net writes this enum as its integer value, RA as 0 through RB as 3. Inserting
        /// or reordering members therefore changes what a stored or sent value means.
        /// </summary>
        public enum Bank
        {
            RA,
            TPG,
            RCBobsolete,
            RB
        }

        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        /// <summary>
        /// This property is private but still serialized, because protobuf-net honours ProtoMember
        /// on private members. It stays null until SerializeTable runs.
        /// </summary>
        [ProtoMember(1)]
        private byte[] RequestTable { get; set; }

        [ProtoMember(2)]
        public Bank FromBank { get; set; }

        [ProtoMember(3)]
        public string sLongTaxYear { get; set; }

        [ProtoMember(4)]
        public string sMinVersion { get; set; }

        public void SerializeTable(DataTable table)
        {
            using (var dest = new MemoryStream())
            using (IDataReader reader = table.CreateDataReader())
            {
                DataSerializer.Serialize(dest, reader);
                RequestTable = dest.ToArray();
            }
        }

        public DataTable DeserializeTable()
        {
            // A request sent without a table comes back as an empty DataTable.
            if (RequestTable == null)
            {
                return new DataTable();
            }

            using (MemoryStream dest = new MemoryStream(RequestTable))
            {
                dest.Position = 0;
                using (IDataReader reader = DataSerializer.Deserialize(dest))
                {
                    DataTable table = new DataTable();
                    table.Load(reader);

                    return table;
                }
            }
        }
    }

    [ProtoContract]
    public class BankProductResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)] public bool success;
        [ProtoMember(2)] public string message;

        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }
    }

    [ProtoContract]
    public class SendTaxReturnRequest : APIRequestObject, IStreamable
    {
        /// <summary>
        /// Reports APIRequestType.SendTaxReturn, which PackageRequest writes as the int ahead of
        /// this body.
        /// </summary>
        public override APIRequestType RequestType => APIRequestType.SendTaxReturn;

        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        /// <summary>
        /// Tags 1 to 23 are the wire identities of these fields. New fields need numbers not
        /// already taken, and existing numbers must not move.
        /// </summary>
        [ProtoMember(1)] public string CLIENT_PK { get; set; }
        [ProtoMember(2)] public string SUB_ID { get; set; }
        [ProtoMember(3)] public string TP_SSN { get; set; }
        [ProtoMember(4)] public string TP_SSN_FOUR { get; set; }
        [ProtoMember(5)] public string TP_FIRST { get; set; }
        [ProtoMember(6)] public string TP_MIDDLE { get; set; }
        [ProtoMember(7)] public string TP_LAST { get; set; }
        [ProtoMember(8)] public DateTime UPLOAD_DATE { get; set; }
        [ProtoMember(9)] public string NEW_RETURN { get; set; }
        [ProtoMember(10)] public string STATUS { get; set; }
        [ProtoMember(11)] public string FEDERAL_SUB_ID { get; set; }
        [ProtoMember(12)] public string RETURN_TYPE { get; set; }
        [ProtoMember(13)] public string GOV_CODE { get; set; }
        [ProtoMember(14)] public string EFIN { get; set; }
        [ProtoMember(15)] public string ERO_STATION_ID { get; set; }
        [ProtoMember(16)] public string SUBMISSION_CATEGORY { get; set; }
        [ProtoMember(17)] public string VendorControlNum { get; set; }
        [ProtoMember(18)] public string ZIPFILENAME { get; set; }
        /// <summary>
        /// The byte array is carried whole inside the message, so the 4-byte length prefix covers
        /// its size too.
        /// </summary>
        [ProtoMember(19)] public byte[] TRANSZIP_BLOB { get; set; }
        [ProtoMember(20)] public string sLongTaxYear { get; set; }
        [ProtoMember(21)] public string BANK_PROD { get; set; }
        [ProtoMember(22)] public string PROGRAM_VERSION { get; set; }
        [ProtoMember(23)] public string AMENDED_RETURN_IND { get; set; }


    }

    [ProtoContract]
    public class SendTaxReturnResponse : APIResponseObject, IStreamable
    {
        /// <summary>
        /// The success flag and message sit in the protobuf body, separate from the envelope's
        /// response code.
        /// </summary>
        [ProtoMember(1)] public bool success;
        [ProtoMember(2)] public string message;

        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }
    }
}
