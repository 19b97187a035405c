/*
 * Request that wraps one AddUserObject and reports its kind as AddUserRequest. It writes and reads
 * itself as one length-prefixed protocol buffer message.
 */
using System.IO;
using BaseLibrary;
using ProtoBuf;

namespace MelteNix
{
	[ProtoContract]
	public class AddUserRequest : APIRequestObject, IStreamable
	{
		[ProtoMember(1)]
		public AddUserObject newUser { get; set; }

		public override APIRequestType RequestType
		{
			get
			{
				return APIRequestType.AddUserRequest;
			}
		}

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
