/*
 * A protobuf contract holding three path strings, with no request type of its own. It streams
 * itself with a Base128 length prefix. The config-file download response and upload request carry
 * it as a nested message in their DataPaths members.
 */
using ProtoBuf;
using BaseLibrary;
using System.IO;

namespace MelteNix
{
    [ProtoContract]
    public class DataPathsObject : IStreamable
    {
        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix<DataPathsObject>(s, this, PrefixStyle.Base128);
        }

        [ProtoMember(1)]
        public string prioryear_datafolder
        {
            get;
            set;
        }

        [ProtoMember(2)]
        public string currentyear_datafolder
        {
            get;
            set;
        }

        [ProtoMember(3)]
        public string depr_program_path
        {
            get;
            set;
        }
    }
}
