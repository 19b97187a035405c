/*
 * Request that reports its kind as EchoRequest and carries one string to echo. It is streamed as a
 * single length-prefixed protocol buffer message.
 */
using System.IO;
using ProtoBuf;
using BaseLibrary;

namespace MelteNix
{
	[ProtoContract]
	public class EchoRequest : APIRequestObject, IStreamable
	{
		public override APIRequestType RequestType
		{
			get
			{
				return APIRequestType.EchoRequest;
			}
		}

		[ProtoMember( 1 )]
		public string textToEcho { get; set; }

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
