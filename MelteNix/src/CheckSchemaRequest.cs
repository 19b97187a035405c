/*
 * Request that reports its kind as CheckSchemaRequest and sends a tax year and a minimum version,
 * streamed as one length-prefixed protocol buffer message.
 */
using System.IO;
using BaseLibrary;
using ProtoBuf;

namespace MelteNix
{
	[ProtoContract]
	public class CheckSchemaRequest : APIRequestObject, IStreamable
	{
		public override APIRequestType RequestType
		{
			get
			{
				return APIRequestType.CheckSchemaRequest;
			}
		}

		/// <summary>
		/// Both values are plain strings with no format check here.
		/// </summary>
		[ProtoMember(1)]
		public string taxYear { get; set; }

		[ProtoMember(2)]
		public string minVersion { get; set; }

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
