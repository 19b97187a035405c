/*
 * Packs and unpacks the response envelope, which carries no token, unlike the request. The
 * envelope is an IV followed by EncryptData's output over a body of the int response code and the
 * ResponseObject's stream. UnpackResponse reverses this in one call: it reads IV and body, runs
 * DecryptData with the current Key, then reads the code and merges the rest into ResponseObject.
 * Key starts as SharedConstants.DefaultPublicKey, so both sides use it unless one assigns another.
 * The IV written ahead of the body is the one used to process it.
 */
using System;
using System.IO;
using BaseLibrary;

namespace MelteNix
{
    public class APIResponseMessage
    {
        public byte[] IV { get; set; }
        public byte[] ResponseData { get; set; }
        public APIResponseObject ResponseObject { get; set; }

        public byte[] Key { get; set; }

        public APIResponseMessage()
        {
            IV = Utilities.NewInitVector();
            Key = SharedConstants.DefaultPublicKey;
        }

        public void PackageResponse()
        {
            var messageStream = new MemoryStream();
            var responseStream = new MemoryStream();

            messageStream.Write(IV);

            responseStream.Write((Int32)ResponseObject.ResponseCode);

            if (ResponseObject is IStreamable)
            {
                (ResponseObject as IStreamable).SaveToStream(responseStream);
            }
            else
            {
                throw new InvalidDataException("API Responses must implement IProto");
            }

            responseStream.ResetSimpleStream();

            byte[] encryptedData = EncryptData(Key, responseStream);
            messageStream.Write(encryptedData);
            ResponseData = messageStream.ToArray();
        }

        /// <summary>
        /// ResponseObject must already hold an instance of the expected response class, since the
        /// code is assigned to it and its LoadFromStream fills it in place. When it is null, the
        /// code assignment throws NullReferenceException.
        /// </summary>
        public void UnpackResponse(byte[] theData)
        {
            var messageStream = new MemoryStream(theData);
            IV = messageStream.ReadByteArrayStream();

            ResponseData = messageStream.ReadByteArrayStream();
            DecryptData(Key);

            var responseStream = new MemoryStream(ResponseData);
            responseStream.ResetSimpleStream();

            // The code is set through the APIResponseObject reference, so it sets the base
            // ResponseCode property, even on classes that declare their own field with that name.
            ResponseObject.ResponseCode = (APIResponseCode)responseStream.ReadInt32Stream();

            if (ResponseObject is IStreamable)
            {
                (ResponseObject as IStreamable).LoadFromStream(responseStream);
            }
            else
            {
                throw new InvalidDataException("API Responses must implement IProto");
            }
        }

        public byte[] EncryptData(byte[] key, MemoryStream theData)
        {
            theData.ResetSimpleStream();
            var encryptedData = Streamer.CookStream(theData, CompressionMode.Uncompressed, key, IV);
            return encryptedData.ToArray();
        }

        public void DecryptData(byte[] key)
        {
            MemoryStream reData = Streamer.RawStream(new MemoryStream(ResponseData), CompressionMode.Uncompressed, key, IV);
            ResponseData = reData.ToArray();
        }
    }

    public abstract class APIResponseObject
    {
        public APIResponseCode ResponseCode
        {
            get { return _ResponseCode; }
            set { _ResponseCode = value; }
        }

        public string ResponseString { get; set; }


        /// <summary>
        /// An object whose code is never set is sent with NeverCalled.
        /// </summary>
        protected APIResponseCode _ResponseCode = APIResponseCode.NeverCalled;
        public APIResponseObject()
        {
            ResponseString = "";
        }
    }
}
