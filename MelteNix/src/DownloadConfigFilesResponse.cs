/*
 * The response returns a nested DataPathsObject and five byte-array blobs. These match
 * UploadConfigFilesRequest field for field, but each tag here is one lower because there is no
 * client id at tag 1. It streams with a Base128 length prefix.
 */
using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix 
{
    [ProtoContract]
    public class DownloadConfigFilesResponse : APIResponseObject, IStreamable
    {
        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix<DownloadConfigFilesResponse>(s, this, PrefixStyle.Base128);
        }

        [ProtoMember(1)]
        public DataPathsObject DataPaths
        {
            get;
            set;
        }

        /// <summary>
        /// Raw bytes written as a protobuf bytes field; a null array is left out of the stream.
        /// </summary>
        [ProtoMember(2)]
        public byte[] BillProfile_blob
        {
            get;
            set;
        }

        [ProtoMember(3)]
        public byte[] TaxPrep_blob
        {
            get;
            set;
        }

        [ProtoMember(4)]
        public byte[] ERO_blob
        {
            get;
            set;
        }

        [ProtoMember(5)]
        public byte[] LookUpDB_blob
        {
            get;
            set;
        }

        [ProtoMember(6)]
        public byte[] ELFTRACKDB_blob
        {
            get;
            set;
        }
    }
}
