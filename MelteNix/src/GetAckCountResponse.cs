/*
 * The response carries a DataTable as one byte array next to a ResponseCode. Serialize turns the
 * table into protobuf-net-data bytes before the message is streamed. On the receiving side,
 * Deserialize rebuilds the table after LoadFromStream.
 */
using ProtoBuf;
using BaseLibrary;
using System.Data;
using System.IO;
using ProtoBuf.Data;

namespace MelteNix
{
    [ProtoContract]
    public class GetAckCountResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)]
        public APIResponseCode ResponseCode;

        /// <summary>
        /// It is private but still serialized, because protobuf-net picks members by attribute;
        /// callers reach its content through Serialize and Deserialize.
        /// </summary>
        [ProtoMember(2)]
        private byte[] AckCounts;

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix<GetAckCountResponse>(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        public void Serialize(DataTable input)
        {
            using (MemoryStream serializedDataStream = new MemoryStream())
            {
                // The reader is disposed once DataSerializer has copied the whole table into the
                // memory stream, before the bytes are taken out.
                using (var reader = input.CreateDataReader())
                    DataSerializer.Serialize(serializedDataStream, reader);

                AckCounts = serializedDataStream.ToArray();
            }
        }

        public DataTable Deserialize()
        {
            // AckCounts must already be set by Serialize or by a loaded message; a null array
            // makes the MemoryStream constructor throw ArgumentNullException.
            using (MemoryStream serializedDataStream = new MemoryStream(AckCounts))
            {
                serializedDataStream.Position = 0;
                using (var reader = DataSerializer.Deserialize(serializedDataStream))
                {
                    DataTable temp = new DataTable();
                    temp.Load(reader);
                    return temp;
                }
            }
        }
    }
}
