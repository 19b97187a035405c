/*
 * Defines the request and response payloads for bank enrollment updates, update checks and bank
 * information lookups, each carried as the body of an APIRequestMessage or APIResponseMessage.
 * Every class writes itself with protobuf-net behind a four-byte fixed-length prefix. It reads
 * back by merging into the existing instance, so fields absent from the stream keep their current
 * values. Request classes report their APIRequestType for the envelope's type code; response
 * classes get their code from the envelope instead. Two classes also carry a DataTable as a byte
 * array, filled by SerializeTable and rebuilt by DeserializeTable through ProtoBuf.Data.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using BaseLibrary;
using ProtoBuf;
using ProtoBuf.Data;

namespace MelteNix
{
    [ProtoContract]
    public class UpdateBankEnrollRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType => APIRequestType.UpdateBankEnrollRequest;

        /// <summary>
        /// For a 20-byte message the stream receives 24 bytes: the 4-byte length, then the message.
        /// </summary>
        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        /// <summary>
        /// Reads one length-prefixed message and merges it into this instance, so call it on a
        /// fresh object unless existing values should stay where the stream has none.
        /// </summary>
        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        /// <summary>
        /// The ProtoMember numbers are the field identities on the wire. A property can be renamed
        /// freely, but changing a number breaks exchange with peers built against the old
        /// numbering.
        /// </summary>
        [ProtoMember(1)] public byte[] Record { get; set; }
        [ProtoMember(2)] public string sTableName { get; set; }
        /// <summary>
        /// Reads every row of the table through a data reader into a ProtoBuf.Data stream and
        /// stores the bytes in Record, replacing any earlier value.
        /// </summary>
        public void SerializeTable(DataTable table)
        {
            using (var dest = new MemoryStream())
            using (IDataReader reader = table.CreateDataReader())
            {
                DataSerializer.Serialize(dest, reader);
                Record = dest.ToArray();
            }
        }

        /// <summary>
        /// Record must be non-null here, since MemoryStream rejects a null buffer. The rows come
        /// back through a reader that is loaded into a new DataTable.
        /// </summary>
        public DataTable DeserializeTable()
        {
            using (MemoryStream dest = new MemoryStream(Record))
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
    public class UpdateBankEnrollResponse : APIResponseObject, IStreamable
    {
        /// <summary>
        /// Success travels inside the protobuf body, while the response code travels beside it as
        /// the envelope's int.
        /// </summary>
        [ProtoMember(1)] public Boolean Success;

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
    public class GetUpdateRequest : APIRequestObject, IStreamable
    {

        public override APIRequestType RequestType => APIRequestType.GetUpdateRequest;
        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32); 
        }
        [ProtoMember(1)] public string sProgram { get; set; }
        [ProtoMember(2)] public string sVersion { get; set; }
        [ProtoMember(3)] public Boolean bOverride { get; set; }
        [ProtoMember(4)] public string sYear { get; set; }
    }

    [ProtoContract]
    public class GetUpdateResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)] public string sPatchLocation;

        [ProtoMember(2)] public UpdateState Status;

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
    public class CheckUserUpdateRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType => APIRequestType.CheckUserUpdateRequest;
        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }
        
        [ProtoMember(1)] public string sClientID { get; set; }
        
        [ProtoMember(2)] public string sProgram { get; set; }
    }

    [ProtoContract]
    public class CheckUserUpdateResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)] public Boolean bAllowed;
        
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
    public class GetBankInfoRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType => APIRequestType.GetBankInfoRequest;
        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32); 
        }

        [ProtoMember(1)] public string EFIN {get; set;}
        [ProtoMember(2)] public string Version { get; set; }
        [ProtoMember(3)] public string TableName { get; set; }
    }

    [ProtoContract]
    public class GetBankInfoResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)] public byte[] ResultTable;
        [ProtoMember(2)] public BankStatus Status;
        [ProtoMember(3)] public string FilePath;
        [ProtoMember(4)] public bool PreAckAvailable;
        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        /// <summary>
        /// Call this before packaging; the table reaches the peer only through ResultTable.
        /// </summary>
        public void SerializeTable(DataTable table)
        {
            using (var dest = new MemoryStream())
            using (IDataReader reader = table.CreateDataReader())
            {
                DataSerializer.Serialize(dest, reader);
                ResultTable = dest.ToArray();
            }
        }

        public DataTable DeserializeTable()
        {
            // A response sent with no table yields an empty DataTable rather than an exception,
            // unlike UpdateBankEnrollRequest.DeserializeTable.
            if (ResultTable == null)
            {
                return new DataTable();
            }
            
            using (MemoryStream dest = new MemoryStream(ResultTable))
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
