/*
 * Defines the message-list request and a response that carries a DataTable as ProtoBuf.Data bytes.
 * protobuf-net frames both with a four-byte length prefix.
 */
using System.Data;
using System.IO;
using BaseLibrary;
using ProtoBuf;
using ProtoBuf.Data;

namespace MelteNix
{
    [ProtoContract]
    public class MessagesRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType => APIRequestType.GetMessages;

        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32); 
        }

        /// <summary>
        /// Left null, this field is not written, and the body is then just the length prefix and an
        /// empty message.
        /// </summary>
        [ProtoMember(1)] public string NotUsedAtThisTime { get; set; }
    }
    
    [ProtoContract]
    public class MessagesResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)] public byte[] MessageTable;

        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        /// <summary>
        /// Replaces MessageTable with the serialized rows of the given table; call it before
        /// PackageResponse.
        /// </summary>
        public void SerializeTable(DataTable table)
        {
            using (var dest = new MemoryStream())
            using (IDataReader reader = table.CreateDataReader())
            {
                DataSerializer.Serialize(dest, reader);
                MessageTable = dest.ToArray();
            }
        }

        /// <summary>
        /// MessageTable must be non-null here, since MemoryStream rejects a null buffer.
        /// </summary>
        public DataTable DeserializeTable()
        {
            using (MemoryStream dest = new MemoryStream(MessageTable))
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
}
