/*
 * Builds and reads the request envelope. PackageRequest writes Token, then IV, then EncryptData's
 * output over a body made of the int request type code followed by the RequestObject's own stream,
 * and leaves the bytes in RequestData. LoadFromByteArray reads the three parts back in the same
 * order and stores only the still-processed body, so DecryptData must be called next with the key
 * to restore the plain body. The IV made in the constructor, or the one read by LoadFromByteArray,
 * is the one EncryptData and DecryptData use.
 */
using System;
using System.IO;
using BaseLibrary;

namespace MelteNix
{
    public class APIRequestMessage
    {
        public Guid Token { get; set; }
        public byte[] IV { get; set; }
        public byte[] RequestData { get; set; }

        public APIRequestObject RequestObject { get; set; }
        public byte[] Key { get; set; }

        public APIRequestMessage()
        {
            IV = Utilities.NewInitVector();
        }

        /// <summary>
        /// Needs RequestObject and Key set first; a null RequestObject fails with
        /// NullReferenceException when RequestType is read.
        /// </summary>
        public void PackageRequest()
        {
            var messageStream = new MemoryStream();
            var requestStream = new MemoryStream();

            messageStream.Write(Token);
            messageStream.Write(IV);

            // The int type code comes before the body, so a reader must take this int off the
            // stream before it can read the body.
            requestStream.Write((int)RequestObject.RequestType);

            if (RequestObject is IStreamable)
            {
                (RequestObject as IStreamable).SaveToStream(requestStream);
            }
            else
            {
                throw new InvalidDataException("API Request Types must support IProto");
            }

            requestStream.ResetSimpleStream();

            byte[] encryptedData = EncryptData(Key, requestStream);
            messageStream.Write(encryptedData);

            RequestData = messageStream.ToArray();
        }

        public void LoadFromByteArray(byte[] messageData)
        {
            MemoryStream messageStream = new MemoryStream();
            messageStream.Write(messageData, 0, messageData.Length);
            messageStream.Position = 0;

            Token = messageStream.ReadGuidStream();
            IV = messageStream.ReadByteArrayStream();
            RequestData = messageStream.ReadByteArrayStream();
        }

        public byte[] EncryptData(byte[] key, MemoryStream theData)
        {
            theData.ResetSimpleStream();
            var encryptedData = Streamer.CookStream(theData, CompressionMode.Uncompressed, key, IV);
            return encryptedData.ToArray();
        }

        public void DecryptData(byte[] key)
        {
            MemoryStream reData = Streamer.RawStream(new MemoryStream(RequestData), CompressionMode.Uncompressed, key, IV);
            RequestData = reData.ToArray();
        }
    }

    public abstract class APIRequestObject
    {
        public abstract APIRequestType RequestType { get; }
    }
}
