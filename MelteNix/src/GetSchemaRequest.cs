/*
 * A request that names a schema by gov code, year, program and schema version, plus an internal
 * version, all as strings. It reports GetSchemaRequest as its RequestType and streams as one
 * Base128 length-prefixed protobuf message.
 */
using BaseLibrary;
using System.IO;
using ProtoBuf;

namespace MelteNix
{
    [ProtoContract]
    public class GetSchemaRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType
        {
            get
            {
                return APIRequestType.GetSchemaRequest;
            }
        }

        /// <summary>
        /// Each gov has their own schema directory
        /// </summary>
        [ProtoMember(1)]
        public string GovCode
        {
            get;
            set;
        }

        /// <summary>
        /// Dictates the schema children folder
        /// </summary>
        [ProtoMember(2)]
        public string Year
        {
            get;
            set;
        }

        /// <summary>
        /// The Program offered
        /// </summary>
        [ProtoMember(3)]
        public string Program
        {
            get;
            set;
        }

        /// <summary>
        /// The published Json version
        /// </summary>
        [ProtoMember(4)]
        public string SchemaVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Both ends match fields by tag, not by name, so tag 5 must stay fixed for this member.
        /// </summary>
        [ProtoMember(5)]
        public string InternalVersion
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
    }
}
