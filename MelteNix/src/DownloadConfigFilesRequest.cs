/*
 * A request naming a client id, a program name and six bool flags, one for each cloud category:
 * data paths, billing, preparer, ERO, lookup DB and ELF tracker. It reports
 * DownloadConfigFilesRequest as its RequestType and streams as one Base128 length-prefixed
 * protobuf message.
 */
using BaseLibrary;
using System.IO;
using ProtoBuf;

namespace MelteNix
{
    [ProtoContract]
    public class DownloadConfigFilesRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType
        {
            get
            {
                return APIRequestType.DownloadConfigFilesRequest;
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

        /// <summary>
        /// False is the bool default, so protobuf-net omits it from the stream; because loading
        /// merges, a flag that is already true stays true unless the stream carries its tag with a
        /// value.
        /// </summary>
        [ProtoMember(2)]
        public bool bCloudDataPaths
        {
            get;
            set;
        }

        [ProtoMember(3)]
        public bool bCloudBilling
        {
            get;
            set;
        }

        [ProtoMember(4)]
        public bool bCloudPreparer
        {
            get;
            set;
        }

        [ProtoMember(5)]
        public bool bCloudERO
        {
            get;
            set;
        }

        [ProtoMember(6)]
        public bool bCloudLookupDB
        {
            get;
            set;
        }

        [ProtoMember(7)]
        public bool bCloudELFTracker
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
