/*
 * A request that sends a DataTable of acks together with tax year, EFIN, station and submission
 * category strings. SerializeTable stores the table as protobuf-net-data bytes in AcksTable, and
 * SaveToStream then writes the message with a length prefix. The receiver loads it and calls
 * DeserializeTable.
 */
using ProtoBuf;
using BaseLibrary;
using System.IO;
using System.Data;
using ProtoBuf.Data;

namespace MelteNix
{
    [ProtoContract]
    public class VerifyAcksRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType
        {
            get
            {
                return APIRequestType.VerifyAcksRequest;
            }
        }

        [ProtoMember(1)]
        public string taxYear
        {
            get;
            set;
        }

        [ProtoMember(2)]
        public string efin
        {
            get;
            set;
        }

        [ProtoMember(3)]
        public string station
        {
            get;
            set;
        }

        /// <summary>
        /// It uses tag 4 while submissionCategory, declared after it, uses tag 5; protobuf-net
        /// orders the wire by tag, not by declaration.
        /// </summary>
        [ProtoMember(4)]
        public byte[] AcksTable;

        [ProtoMember(5)]
        public string submissionCategory
        {
            get;
            set;
        }

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        public void SerializeTable(DataTable table)
        {
            using (MemoryStream serializedDataStream = new MemoryStream())
            {
                using (var reader = table.CreateDataReader())
                    DataSerializer.Serialize(serializedDataStream, reader);
                AcksTable = serializedDataStream.ToArray();
            }
        }

        public DataTable DeserializeTable()
        {
            // AcksTable must be set first; a null array makes the MemoryStream constructor throw
            // ArgumentNullException.
            using (MemoryStream serializedDataStream = new MemoryStream(AcksTable))
            {
                serializedDataStream.Position = 0;
                using (var reader = DataSerializer.Deserialize(serializedDataStream))
                {
                    DataTable temp = new DataTable();
                    // DataTable.Load builds the columns from the reader's schema, so the returned
                    // table needs no predefined columns.
                    temp.Load(reader);
                    return temp;
                }
            }
        }
    }
}
