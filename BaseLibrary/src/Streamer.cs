/*
 * Reads and writes single values on a stream in a fixed binary layout, and converts whole buffers
 * between their plain form and a compressed and/or AES-encrypted form. Numbers go through
 * BitConverter, so they use the machine's byte order and fixed widths of 2, 4 or 8 bytes. Strings,
 * hashes, keys and IVs share one layout: a 4-byte length followed by the bytes. Nothing in the
 * stream marks a value's type, so each Read method must be called in the same order as the
 * matching Write method. CookStream compresses and then encrypts; RawStream and RawMemoryStream
 * undo those steps in reverse order.
 */
using Ionic.Zip;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BaseLibrary
{
	public class Streamer
	{
		public static void WriteByteArrayToStream(byte[] ba, Stream s)
		{
			s.Write(ba, 0, ba.Length);
		}

		public static void CopyToStream(Stream src, Stream dest)
		{
			// For a seekable stream the buffer shrinks to the bytes left; for example, 100 bytes
			// remaining gives a 100-byte buffer, and otherwise 8192 is used. With nothing left the
			// buffer is empty, so the first Read returns 0 and the loop ends at once.
			int size = (src.CanSeek) ? (int)Math.Min(src.Length - src.Position, 8192) : 8192;

			byte[] b = new byte[size];

			int bytesRead;

			do
			{
				// Copying stops only when Read returns 0. A short read just writes fewer bytes and
				// loops again, and the last pass writes zero bytes.
				bytesRead = src.Read(b, 0, b.Length);
				dest.Write(b, 0, bytesRead);
			} while (bytesRead != 0);
		}

		public static void WriteDouble(Stream s, double dPassed)
		{
			byte[] b = BitConverter.GetBytes(dPassed);

			s.Write(b, 0, b.Length);
		}
        /// <summary>
        /// A null value is written as 0 ticks, which ReadDateTime turns back into null.
        /// DateTime.MinValue also has 0 ticks, so it comes back as null too.
        /// </summary>
        public static void WriteDateTime(Stream s, DateTime? dtPassed)
        {
            long value = 0;
            if (dtPassed != null)
                value = dtPassed.Value.Ticks;
            WriteLong(s, value);
        }

        /// <summary>
        /// Writes Constants.GUID_SIZE bytes from the Guid's byte array, and ReadGuid reads the same
        /// count back.
        /// </summary>
        public static void WriteGuid(Stream s, Guid guid)
		{
			byte[] b = guid.ToByteArray();

			s.Write(b, 0, Constants.GUID_SIZE);
		}

		public static void WriteByte(Stream s, byte value)
		{
			s.WriteByte(value);
		}

        public static void WriteInt32(Stream s, int value)
		{
			byte[] b = BitConverter.GetBytes(value);

            s.Write(b, 0, b.Length);
        }
        public static void WriteUInt(Stream s, uint value)
        {
            byte[] b = BitConverter.GetBytes(value);

            s.Write(b, 0, b.Length);
        }

        public static void WriteLong(Stream s, long value)
		{
			byte[] b = BitConverter.GetBytes(value);

            s.Write(b, 0, b.Length);
        }
        /// <summary>
        /// Writes the same 8 bytes that WriteLong writes.
        /// </summary>
        public static void WriteLong8(Stream s, long value)
        {
            byte[] b = BitConverter.GetBytes(value);

            s.Write(b, 0, b.Length);
        }
        public static void WriteBool(Stream s, bool value)
		{
            // Stored as a single byte, 1 or 0; ReadBool treats any nonzero byte as true.
            byte b = (value == true) ? (byte)1 : (byte)0;
            s.WriteByte(b);
		}

        /// <summary>
        /// Hashes, keys, IVs and strings share this layout, which ReadByteArray reads back: a
        /// 4-byte Int32 length, then the raw bytes. An empty array writes only the four length
        /// bytes.
        /// </summary>
        public static void WriteByteArray(Stream s, byte[] data)
        {
            WriteInt32(s, data.Length);
            s.Write(data, 0, data.Length);
        }

        public static void WriteHash(Stream s, byte[] hash)
        {
            WriteByteArray(s, hash);
        }
        public static void WriteKey(Stream s, byte[] key)
        {
            WriteByteArray(s, key);
        }
        public static void WriteInitVector(Stream s, byte[] iv)
        {
            WriteByteArray(s, iv);
        }

        /// <summary>
        /// Encodes the text as UTF-8 and writes it with a length prefix that counts bytes, not
        /// characters. For example, "ab" writes the length 2 and then two bytes, six bytes in all.
        /// </summary>
        public static void WriteString(Stream s, string sPassed)
		{
            byte[] b = Encoding.UTF8.GetBytes(sPassed);
            WriteByteArray(s, b);
        }

        //returns true if the value is the default value of the type T
        public static bool ValueIsDefault(bool value) { return !value; }
        public static bool ValueIsDefault(int value) { return value == 0; }
        public static bool ValueIsDefault(long value) { return value == 0; }
        public static bool ValueIsDefault(double value) { return value == 0; }
        public static bool ValueIsDefault(decimal value) { return value == 0; }
        public static bool ValueIsDefault(DateTime value) { return value.Ticks == 0; }
        /// <summary>
        /// Only the empty string counts as default; null returns false.
        /// </summary>
        public static bool ValueIsDefault(string value) { return value == ""; }
        /// <summary>
        /// A byte array is never reported as default, not even an empty one.
        /// </summary>
        public static bool ValueIsDefault(byte[] value) { return false; }

        public static DateTime? ReadDateTime(Stream s)
        {
            // Maps 0 ticks to null, the mirror image of WriteDateTime.
            var l = ReadLong(s);
            DateTime? rv = null;
            if (l != 0)
                rv = new DateTime(l);
            return rv;
        }
        public static Guid ReadGuid(Stream s)
		{
			byte[] b = ReadBytes(s, Constants.GUID_SIZE);

			return new Guid(b);
		}

		public static bool ReadBool(Stream s)
		{
			// ReadByte returns -1 at end of stream, and this turns it into an exception rather
			// than a false value.
			int b = s.ReadByte();
			if (b == -1)
			{
				throw new Exception("Streamer.ReadBool() expected 1 byte and received 0");
			}
			return b != 0;
		}

		public static int ReadInt32(Stream s)
		{
			int iSize = 4;
			byte[] b = new byte[iSize];

			// A single Read call must return all four bytes. Fewer bytes throw, whether the cause
			// is end of stream or a partial read.
			int iBytesRead = s.Read(b, 0, iSize);

			if(iBytesRead != iSize)
			{
				throw new Exception("DataStream.ReadInt() expected to read " + iSize + " bytes and read " + iBytesRead);
			}

			return BitConverter.ToInt32(b, 0);
        }
        /// <summary>
        /// Reads the same four bytes as ReadUInt32 and returns them as an unsigned value.
        /// </summary>
        public static uint ReadUInt(Stream s)
        {
            int iSize = 4;
            byte[] b = new byte[iSize];

            int iBytesRead = s.Read(b, 0, iSize);

            if (iBytesRead != iSize)
            {
                throw new Exception("DataStream.ReadInt() expected to read " + iSize + " bytes and read " + iBytesRead);
            }

            return BitConverter.ToUInt32(b, 0);
        }
        public static uint ReadUInt32(Stream s)
        {
            int iSize = 4;
            byte[] b = new byte[iSize];

            int iBytesRead = s.Read(b, 0, iSize);

            if (iBytesRead != iSize)
            {
                throw new Exception("DataStream.ReadInt() expected to read " + iSize + " bytes and read " + iBytesRead);
            }

            return BitConverter.ToUInt32(b, 0);
        }
        public static ushort ReadUInt16(Stream s)
        {
            int iSize = 2;
            byte[] b = new byte[iSize];

            // Reads two bytes in one call and throws if fewer arrive.
            int iBytesRead = s.Read(b, 0, iSize);

            if (iBytesRead != iSize)
            {
                throw new Exception("DataStream.ReadUInt16() expected to read " + iSize + " bytes and read " + iBytesRead);
            }

            return BitConverter.ToUInt16(b, 0);
        }

        public static long ReadLong(Stream s)
		{
			int iSize = 8;
			byte[] b = new byte[iSize];

			// Reads the 8 bytes written by WriteLong, WriteLong8 or WriteDateTime, and throws on a
			// short read.
			int iBytesRead = s.Read(b, 0, iSize);

			if(iBytesRead != iSize)
			{
				throw new Exception("DataStream.ReadLong() expected to read " + iSize + " bytes and read " + iBytesRead);
			}

			return BitConverter.ToInt64(b, 0);
		}

		public static double ReadDouble(Stream s)
		{
			int iSize = 8;

			byte[] b = new byte[iSize];
			int bytesReceived = s.Read(b, 0, iSize);

			if (bytesReceived != iSize)
			{
				throw new Exception("Streamer.ReadDouble() expected " + iSize + " bytes and got " + bytesReceived);
			}

			return (BitConverter.ToDouble(b, 0));
		}

		public static string ReadString(Stream s)
		{
            byte[] b = ReadByteArray(s);
            return Encoding.UTF8.GetString(b, 0, b.Length);
		}
        /// <summary>
        /// Reads the 4-byte length prefix written by WriteByteArray, then that many bytes.
        /// </summary>
        public static byte[] ReadByteArray(Stream s)
        {
            int iLength = ReadInt32(s);
            return ReadBytes(s, iLength);
        }
        public static byte[] ReadBytes(Stream s, int iSize)
        {
            // Checks the length before allocating, so a bad prefix on a seekable stream fails
            // here; asking for 1000 bytes with 10 left throws instead of allocating the buffer. A
            // negative size always throws. Non-seekable streams skip only the check against the
            // remaining length.
            if (iSize < 0 || (s.CanSeek && iSize > s.Length - s.Position))
            {
                throw new Exception("Streamer.ReadBytes() cannot read " + iSize + " bytes from the stream");
            }

            byte[] b = new byte[iSize];

            // One Read call must fill the buffer, and a shorter read throws.
            int iBytesRead = s.Read(b, 0, iSize);

            if (iBytesRead < iSize)
            {
                throw new Exception("Streamer.ReadBytes() expected " + iSize + " bytes and received " + iBytesRead);
            }
            return b;
        }

        //simpler: encryptionKey context and initVector must be either both null or both non-null
        public static MemoryStream CookStream(MemoryStream rawStream, CompressionMode compressMode)
        {
            return CookStream(rawStream, compressMode, null, null);
        }
        /// <summary>
        /// Rewinds the input, then compresses it into a new stream when the mode is not
        /// Uncompressed. It then encrypts the result with AES-CBC when a key is given; a null key
        /// skips encryption, and the IV is then unused. The result is rewound to position 0. When
        /// neither step runs, the returned stream is the same object that was passed in.
        /// </summary>
        public static MemoryStream CookStream(MemoryStream rawStream, CompressionMode compressMode, byte[] encryptionKey, byte[] initVector)
        {
            rawStream.Position = 0;

            if (compressMode != CompressionMode.Uncompressed)
            {
                MemoryStream compressedStream = new MemoryStream();
            
                CompressionUtil.CompressStream(compressMode, rawStream, compressedStream);
            
                rawStream = compressedStream;
                rawStream.Position = 0;
            }
            if (encryptionKey != null)
            {
                var aesManaged = Aes.Create();
                aesManaged.Key = encryptionKey;
                aesManaged.IV = initVector;
                aesManaged.Mode = CipherMode.CBC;
                //https://security.stackexchange.com/a/81075/55528
                aesManaged.Padding = PaddingMode.ISO10126;

                MemoryStream encryptedResult = new MemoryStream();

                // The CryptoStream is left undisposed because disposing it would also close
                // encryptedResult, which is the returned stream.
                CryptoStream cryptoStream = new CryptoStream(encryptedResult, aesManaged.CreateEncryptor(), CryptoStreamMode.Write);
                rawStream.CopyTo(cryptoStream);
                // FlushFinalBlock writes the last padded block. Without it, the trailing partial
                // block would be missing from encryptedResult.
                cryptoStream.FlushFinalBlock();

                rawStream = encryptedResult;
                rawStream.Position = 0;
            }
            return rawStream;
        }

        //simpler: encryptionKey context and initVector must be either both null or both non-null
        public static MemoryStream RawStream(MemoryStream cookedStream, CompressionMode compressMode)
        {
            return RawStream(cookedStream, compressMode, null, null);
        }

        /// <summary>
        /// Undoes CookStream in reverse order: it decrypts with the same key and IV, then
        /// decompresses with the same mode. The mode and key must match those used to cook the
        /// data, or the steps fail or yield wrong bytes. If neither step runs, the input stream
        /// itself is returned, rewound.
        /// </summary>
        public static MemoryStream RawStream(MemoryStream cookedStream, CompressionMode compressMode, byte[] encryptionKey, byte[] initVector)
        {
            cookedStream.Position = 0;

            if (encryptionKey != null)
            {
                var aesManaged = Aes.Create();
                aesManaged.Key = encryptionKey;
                aesManaged.IV = initVector;
                aesManaged.Mode = CipherMode.CBC;
                aesManaged.Padding = PaddingMode.ISO10126;

                MemoryStream decryptedResult = new MemoryStream();

                // Disposing the CryptoStream at the end of this block also closes cookedStream,
                // the caller's input, so only decryptedResult is used afterwards.
                using (CryptoStream cryptoStream = new CryptoStream(cookedStream, 
                    aesManaged.CreateDecryptor(), 
                    CryptoStreamMode.Read))
                {
                    cryptoStream.CopyTo(decryptedResult);
                    cookedStream = decryptedResult;
                }
            }
            if (compressMode != CompressionMode.Uncompressed)
            {
                MemoryStream uncompressedResult = new MemoryStream();
                CompressionUtil.UncompressStream(compressMode, cookedStream, uncompressedResult);

                cookedStream = uncompressedResult;
            }

            cookedStream.Position = 0;
            return cookedStream;
        }

        /// <summary>
        /// Follows the same decrypt-then-decompress path as RawStream, but always returns a new
        /// stream. When there is neither a key nor a compression mode, the input is copied from
        /// position 0 into a fresh MemoryStream, so the caller's own stream is never the result.
        /// </summary>
        public static MemoryStream RawMemoryStream(MemoryStream cookedStream, CompressionMode compressMode, byte[] encryptionKey, byte[] initVector)
        {
            cookedStream.Position = 0;

            MemoryStream resultStream = null;

            if (encryptionKey != null)
            {
                var aesManaged = Aes.Create();
                aesManaged.Key = encryptionKey;
                aesManaged.IV = initVector;
                aesManaged.Mode = CipherMode.CBC;
                aesManaged.Padding = PaddingMode.ISO10126;

                MemoryStream decryptedResult = new MemoryStream();

                using (CryptoStream cryptoStream = new CryptoStream(cookedStream, aesManaged.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    cryptoStream.CopyTo(decryptedResult);

                    resultStream = decryptedResult;
                }
                if (compressMode != CompressionMode.Uncompressed)
                {
                    MemoryStream uncompressedResult = new MemoryStream();
                    CompressionUtil.UncompressStream(compressMode, resultStream, uncompressedResult);
                    resultStream = uncompressedResult;
                }
            }
            else if(compressMode != CompressionMode.Uncompressed)
            {
                MemoryStream uncompressedResult = new MemoryStream();
                CompressionUtil.UncompressStream(compressMode, cookedStream, uncompressedResult);
                resultStream = uncompressedResult;
            }

            //other cases
            if(resultStream == null)
            {
                resultStream = new MemoryStream();
                cookedStream.CopyTo(resultStream);
            }

            resultStream.Position = 0;
            return resultStream;
        }
    }
}
