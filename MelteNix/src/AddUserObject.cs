/*
 * Holds the details of one user and writes or reads them as a single length-prefixed protocol
 * buffer message. The same object is sent inside an add-user request and returned inside a
 * user-check response.
 */
using BaseLibrary;
using ProtoBuf;

namespace MelteNix
{
	[ProtoContract]
	public class AddUserObject: IStreamable
	{
		/// <summary>
		/// Writes a varint length prefix and then the message, so several objects can follow each
		/// other on one stream and be read back one at a time.
		/// </summary>
		public void SaveToStream(System.IO.Stream s)
		{
			Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
		}

		/// <summary>
		/// Reads one prefixed message and merges it into this instance: fields in the stream
		/// overwrite current values, and absent fields keep theirs.
		/// </summary>
		public void LoadFromStream(System.IO.Stream s)
		{
			Serializer.MergeWithLengthPrefix(s, this, PrefixStyle.Base128);
		}

		/// <summary>
		/// The ProtoMember numbers identify fields on the wire, so renumbering breaks reading data
		/// written earlier, while renaming a property does not.
		/// </summary>
		[ProtoMember(1)]
		public string TW_CLIENT_ID { get; set; }

		[ProtoMember(2)]
		public string LOGIN_PASSWORD { get; set; }

		[ProtoMember( 3 )]
		public string EFIN { get; set; }

		[ProtoMember( 4 )]
		public string ERO_STATION_ID { get; set; }

		[ProtoMember( 5 )]
		public string ERO_NAME { get; set; }

		[ProtoMember( 6 )]
		public string ERO_ADDRESS { get; set; }

		[ProtoMember( 7 )]
		public string ERO_CITY { get; set; }

		[ProtoMember( 8 )]
		public string ERO_STATE { get; set; }

		[ProtoMember( 9 )]
		public string ERO_ZIP { get; set; }

		[ProtoMember( 10 )]
		public string PIN{ get; set; }

		[ProtoMember( 11 )]
		public string EIN{ get; set; }

		[ProtoMember( 12 )]
		public string PTIN{ get; set; }

		[ProtoMember( 13 )]
		public string SSN{ get; set; }

		[ProtoMember( 14 )]
		public string SELFEMP{ get; set; }

		[ProtoMember( 15 )]
		public string CONTACT_PHONE{ get; set; }

		[ProtoMember( 16 )]
		public string CONTACT_NAME{ get; set; }

		[ProtoMember( 17 )]
		public string FIRST_NAME{ get; set; }

		[ProtoMember( 18 )]
		public string MIDDLE_NAME{ get; set; }

		[ProtoMember( 19 )]
		public string LAST_NAME{ get; set; }

		/// <summary>
		/// Starts as "N", so merging a message that lacks field 20 into a new instance leaves it
		/// "N".
		/// </summary>
		[ProtoMember( 20 )]
		public string ACCOUNT_STATUS { get; set; } = "N";
	}
}
