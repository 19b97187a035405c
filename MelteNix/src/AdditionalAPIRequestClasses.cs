/*
 * Defines three request/response message pairs and one nested contract, all handled by
 * protobuf-net. Each message writes itself to a stream with a Base128 varint length prefix and
 * reads back by merging into an existing instance. CheckIfPayGoUserRequest sends a client id and a
 * ProgramType and gets two flags back. GetPayGoStatsRequest sends a client id and gets seven
 * decimal amounts and rates back. GetReturnTokenRequest wraps a ReturnTokenDetails and gets a
 * single JWT string back. ProtoMember numbers are the wire tags, so both ends must agree on them.
 */
using BaseLibrary;
using System.IO;
using ProtoBuf;

namespace MelteNix
{
    [ProtoContract]
    public class CheckIfPayGoUserRequest : APIRequestObject, IStreamable
    {
        /// <summary>
        /// A fixed constant naming this message kind; it has no ProtoMember attribute, so it is not
        /// part of the serialized payload.
        /// </summary>
        public override APIRequestType RequestType
        {
            get
            {
                return APIRequestType.CheckIfPayGoUserRequest;
            }
        }

        public void SaveToStream(Stream s)
        {
            // Writes a varint byte count and then the message, so several messages can share one
            // stream and be read back one at a time.
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            // Reads one length-prefixed message and merges it into this instance; fields the
            // stream does not carry keep their current values instead of being reset.
            ProtoBuf.Serializer.MergeWithLengthPrefix<CheckIfPayGoUserRequest>(s, this, PrefixStyle.Base128);
        }

        /// <summary>
        /// Sent as its underlying integer, WINTAX = 0 through FIDUC = 5, so reordering or inserting
        /// members changes what earlier values mean on the wire.
        /// </summary>
        public enum ProgramType
        {
            WINTAX,
            PARTNERSHIP,
            CORP,
            SCORP,
            EXEMPT,
            FIDUC
        }

        [ProtoMember(1)]
        public string clientId { get; set; }

        [ProtoMember(2)]
        public ProgramType program { get; set; }

    }

    [ProtoContract]
    public class CheckIfPayGoUserResponse : APIResponseObject, IStreamable
    {
        /// <summary>
        /// Starts as false; protobuf-net by default leaves a false value out of the stream, so a
        /// fresh instance that is loaded also reads false.
        /// </summary>
        [ProtoMember(1)]
        public bool isfulluser = false;

        [ProtoMember(2)]
        public bool ispaygouser = false;

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix<CheckIfPayGoUserResponse>(s, this, PrefixStyle.Base128);
        }
    }

    #region GetPayGoStatsRequest
    /// <summary>
    /// This API used to Get the User's balance and current Rates
    /// </summary>
    [ProtoContract]
    public class GetPayGoStatsRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType
        {
            get
            {
                return APIRequestType.GetPayGoStatsRequest;
            }
        }

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        /// <summary>
        /// Usually the EIN that is associated with the user's account (some cases differ... eg. preparer)
        /// </summary>
        [ProtoMember(1)]
        public string CLIENT_ID { get; set; }
    }

    /// <summary>
    /// Result of PayGostat request
    /// </summary>
    [ProtoContract]
    public class GetPayGoStatsResponse : APIResponseObject, IStreamable
    {
        /// <summary>
        /// Balance each user current has reserved
        /// </summary>
        [ProtoMember(1)]
        public decimal INDIVIDUAL_AMOUNT = 0;
        /// <summary>
        /// Balance each user current has reserved
        /// </summary>
        [ProtoMember(2)]
        public decimal BUSINESS_AMOUNT = 0;
        /// <summary>
        /// Balance each user current has reserved
        /// </summary>
        [ProtoMember(3)]
        public decimal EFILE_AMOUNT = 0;
        /// <summary>
        /// Overall balance
        /// </summary>
        [ProtoMember(4)]
        public decimal AVAILABLE_AMOUNT = 0;
        /// <summary>
        /// Current Individual Rate
        /// </summary>
        [ProtoMember(5)]
        public decimal INDIVIDUAL_RATE = 0;
        /// <summary>
        /// Current Business Rate
        /// </summary>
        [ProtoMember(6)]
        public decimal BUSINESS_RATE = 0;
        /// <summary>
        /// Current eFile Rate
        /// </summary>
        [ProtoMember(7)]
        public decimal EFILE_RATE = 0;

        /// <summary>
        /// protobuf-net uses this parameterless constructor when it creates a new instance, so the
        /// zero initializers above run first.
        /// </summary>
        public GetPayGoStatsResponse()
        {
        }

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }
    }
    #endregion

    #region GetReturnTokenRequest

    [ProtoContract]
    public class GetReturnTokenRequest : APIRequestObject, IStreamable
    {
        public override APIRequestType RequestType
        {
            get
            {
                return APIRequestType.GetReturnTokenRequest;
            }
        }

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        /// <summary>
        /// A nested message under tag 1; when it is null the tag is simply absent from the stream.
        /// </summary>
        [ProtoMember(1)]
        public ReturnTokenDetails TOKEN_DETAILS { get; set; }
    }


    [ProtoContract]
    public class GetReturnTokenResponse : APIResponseObject, IStreamable
    {
        /// <summary>
        /// Stays null on a fresh instance when the stream carries no tag 1.
        /// </summary>
        [ProtoMember(1)]
        public string JWT;

        public GetReturnTokenResponse()
        {
        }

        public void SaveToStream(Stream s)
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }

        public void LoadFromStream(Stream s)
        {
            ProtoBuf.Serializer.MergeWithLengthPrefix(s, this, ProtoBuf.PrefixStyle.Base128);
        }
    }

    /// <summary>
    /// Has no stream methods or RequestType of its own; it travels inside GetReturnTokenRequest as
    /// a nested message.
    /// </summary>
    [ProtoContract]
    public class ReturnTokenDetails
    {
        [ProtoMember(1)]
        public string CLIENT_ID { get; set; }

        /// <summary>
        /// These members are bool flags, unlike the decimal rate fields of the same names in
        /// GetPayGoStatsResponse.
        /// </summary>
        [ProtoMember(2)]
        public bool BUSINESS_RATE { get; set; }

        [ProtoMember(3)]
        public bool INDIVIDUAL_RATE { get; set; }

        [ProtoMember(4)]
        public bool E_FILE { get; set; }

        [ProtoMember(5)]
        public bool FULL_USER { get; set; }
    }
    #endregion
}
