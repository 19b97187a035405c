/*
 * A request with a client id and a year, both strings, reporting GetProgramListRequest as its
 * RequestType. It writes itself with a Base128 varint length prefix and reads back by merging into
 * this instance.
 */
using BaseLibrary;
using System.IO;
using ProtoBuf;

namespace MelteNix
{
    [ProtoContract]
    public class GetProgramListRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType
        {
            get
            {
                return APIRequestType.GetProgramListRequest;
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
        public string sClientId
        {
            get;
            set;
        }

        [ProtoMember(2)]
        public string sYear
        {
            get;
            set;
        }
    }
}
