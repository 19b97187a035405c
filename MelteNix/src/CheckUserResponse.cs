/*
 * Response holding a status string, an A2APK string and the full AddUserObject record. It is
 * streamed as one length-prefixed protocol buffer message.
 */
using System.IO;
using BaseLibrary;
using ProtoBuf;

namespace MelteNix
{
    [ProtoContract]
    public class CheckUserResponse : APIResponseObject, IStreamable
    {
        [ProtoMember(1)]
        public string status;

        [ProtoMember(2)]
        public string A2APK;

        /// <summary>
        /// This is a nested message, so on merge its incoming fields are merged into an existing
        /// User rather than replacing it.
        /// </summary>
        [ProtoMember(3)]
        public AddUserObject User;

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
