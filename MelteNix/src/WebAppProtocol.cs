/*
 * Defines the payloads for a live-status check and a user check. They use the same length-prefixed
 * protobuf-net save and merge pair as the other API messages.
 */
using ProtoBuf;
using System.IO;
using BaseLibrary;

namespace MelteNix
{
    #region Live Check
    [ProtoContract]
    public class CheckLiveRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType
        {
            get { return APIRequestType.CheckLiveRequest; }
        }

        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }
        [ProtoMember(1)] public string sTaxYear { get; set; }
        /// <summary>
        /// The initializers supply defaults: a new instance starts with IND and an empty string,
        /// and a merge keeps them for any field the stream does not carry.
        /// </summary>
        [ProtoMember(2)] public string sSubCatType { get; set; } = "IND";
        [ProtoMember(3)] public string sReturnType { get; set; } = "";

    }

    [ProtoContract]
    public class CheckLiveResponse : APIResponseObject, IStreamable
    {
        /// <summary>
        /// isEnabled and reasonDisabled are read from the body; the response code comes separately
        /// from the envelope.
        /// </summary>
        [ProtoMember(1)] public bool isEnabled;
        [ProtoMember(2)] public string reasonDisabled;

        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }
    }
    #endregion
    #region User Check
    [ProtoContract]
    public class CheckUserRequest : APIRequestObject, IStreamable
    {
        /// <summary>
        /// PackageRequest writes this as the int that precedes the body.
        /// </summary>
        public override APIRequestType RequestType {
	        get { return APIRequestType.CheckUserRequest; }
        }

        public void SaveToStream(Stream s)
        {
            Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }

        public void LoadFromStream(Stream s)
        {
            Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Fixed32);
        }
        [ProtoMember(1)] public string clientId { get; set; }
        [ProtoMember(2)] public string efin { get; set; }        

    }
    #endregion
}
