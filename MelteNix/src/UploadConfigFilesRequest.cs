/*
 * A request that sends a client id, a nested DataPathsObject, five byte-array blobs and a program
 * name. Its fields mirror DownloadConfigFilesResponse, but client_id takes tag 1, so every
 * matching tag here is one higher. The two contracts cannot be read as one another.
 */
using BaseLibrary;
using System.IO;
using ProtoBuf;

namespace MelteNix
{
    [ProtoContract]
    public class UploadConfigFilesRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType
        {
            get
            {
                return APIRequestType.UploadConfigFilesRequest;
            }
        }

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        [ProtoMember(1)]
        public string client_id
        {
            get;
            set;
        }

        [ProtoMember(2)]
        public DataPathsObject DataPaths
        {
            get;
            set;
        }

        /// <summary>
        /// Each blob is written whole as a protobuf bytes field in this one message, so the full
        /// upload sits in memory while it is serialized.
        /// </summary>
        [ProtoMember(3)]
        public byte[] BillProfile_blob
        {
            get;
            set;
        }

        [ProtoMember(4)]
        public byte[] TaxPrep_blob
        {
            get;
            set;
        }

        [ProtoMember(5)]
        public byte[] ERO_blob
        {
            get;
            set;
        }

        [ProtoMember(6)]
        public byte[] LookUpDB_blob
        {
            get;
            set;
        }

        [ProtoMember(7)]
        public byte[] ELFTRACKDB_blob
        {
            get;
            set;
        }

        [ProtoMember(8)]
        public string sProgramName
        {
            get;
            set;
        }
    }
}
