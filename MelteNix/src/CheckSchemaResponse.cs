/*
 * Response carrying a message text and a success flag, written and read as one length-prefixed
 * protocol buffer message.
 */
using System.IO;
using BaseLibrary;
using ProtoBuf;

namespace MelteNix
{
	[ProtoContract]
	public class CheckSchemaResponse : APIResponseObject, IStreamable
	{
		[ProtoMember(1)]
		public string message;

		/// <summary>
		/// Stays false unless the incoming message sets it.
		/// </summary>
		[ProtoMember(2)]
		public bool success;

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
