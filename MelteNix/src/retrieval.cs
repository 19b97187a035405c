/*
 * Defines the acknowledgement retrieval request and its response. The response returns a list of
 * AckObject entries plus several DataTables held as byte arrays. Unlike the other table-carrying
 * payloads, GetAcksResponse serializes and rebuilds any of its tables through one pair of methods
 * that take the target array as an argument. AckObject travels as nested protobuf messages inside
 * the acks list.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using BaseLibrary;
using ProtoBuf;
using ProtoBuf.Data;

namespace MelteNix
{
    [ProtoContract]
    public class GetAcksRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType => APIRequestType.GetAcksRequest;

        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32); 
        }

        [ProtoMember(1)] public string taxYear { get; set; }
        [ProtoMember(2)] public string efin { get; set; }        
        [ProtoMember(3)] public string station { get; set; }
        [ProtoMember(4)] public string path { get; set; }
        [ProtoMember(5)] public string subId { get; set; }
        [ProtoMember(6)] public string ssn { get; set; }
        [ProtoMember(7)] public string submissionCategory { get; set; }
        [ProtoMember(8)] public bool GetBankAcks { get; set; }
    }
    
    [ProtoContract]
    public class GetAcksResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)] public List<AckObject> acks;
        [ProtoMember(2)] public byte[] HistoryTable;
        [ProtoMember(3)] public string ResponseString;
        /// <summary>
        /// These two fields hide the base ResponseString and ResponseCode. The fields travel in the
        /// protobuf body, while PackageResponse and UnpackResponse use the base property through an
        /// APIResponseObject reference.
        /// </summary>
        [ProtoMember(4)] public APIResponseCode ResponseCode;
        [ProtoMember(5)] public byte[] RA_Table;
        [ProtoMember(6)] public byte[] SB_Table;
        /// <summary>
        /// Tag 7 is not used here; RB_Table is tag 8.
        /// </summary>
        [ProtoMember(8)] public byte[] RB_Table;

        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        /// <summary>
        /// Pass the target field by ref, for example SerializeTable(table, ref RA_Table); that
        /// field is replaced with the table's serialized rows.
        /// </summary>
        public void SerializeTable(DataTable table, ref byte[] destination)
        {
            using (var dest = new MemoryStream())
            using (IDataReader reader = table.CreateDataReader())
            {
                DataSerializer.Serialize(dest, reader);
                destination = dest.ToArray();
            }
        }

        public DataTable DeserializeTable(byte[] table)
        {
            // A null array, such as a table field that was never filled, yields an empty
            // DataTable.
            if(table == null) { return new DataTable(); }

            using (MemoryStream dest = new MemoryStream(table))
            {
                dest.Position = 0;
                using (IDataReader reader = DataSerializer.Deserialize(dest))
                {
                    DataTable resultTable = new DataTable();
                    resultTable.Load(reader);

                    return resultTable;
                }
            }
        }
    }

    [ProtoContract]
    public class AckObject : IStreamable
    {
        /// <summary>
        /// Within the acks list, the list's contract writes each AckObject as an embedded message;
        /// SaveToStream is not used for that.
        /// </summary>
        [ProtoMember(1)] public byte[] data;
        [ProtoMember(2)] public string path;
        [ProtoMember(3)] public string subid;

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
