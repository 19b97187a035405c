/*
 * Response holding the single string field PK, written and read as one length-prefixed protocol
 * buffer message.
 */
using System.IO;
using BaseLibrary;
using ProtoBuf;

namespace MelteNix
{
	[ProtoContract]
	public class AddUserResponse : APIResponseObject, IStreamable
	{
		[ProtoMember(1)]
		public string PK;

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
