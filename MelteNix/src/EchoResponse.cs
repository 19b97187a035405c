/*
 * Response carrying one echoed string in its only field, written and read as a single
 * length-prefixed protocol buffer message.
 */
using System.IO;
using ProtoBuf;
using BaseLibrary;

namespace MelteNix
{
    [ProtoContract]
    public class EchoResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)]
        public string textEchoed;

        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }
    }
}
