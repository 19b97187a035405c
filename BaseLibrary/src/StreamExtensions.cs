/*
 * Extension methods that let any Stream write and read values in Streamer's encoding, plus a
 * rewind and a whole-stream SHA-1. The Write overload is chosen from the argument's compile-time
 * type. Changing a field's type in a SaveToStream method therefore changes how it is stored, and
 * the matching Read...Stream call must change with it.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace BaseLibrary
{
    public static class StreamExtensions
    {
        #region Streamer Helper Extensions

        public static void Write(this Stream ms, string value)
        {
            Streamer.WriteString(ms, value);
        }

        public static void Write(this Stream ms, int value)
        {
            Streamer.WriteInt32(ms, value);
        }

        public static void Write(this Stream ms, long value)
        {
            Streamer.WriteLong(ms, value);
        }

        public static void Write(this Stream ms, double value)
        {
            Streamer.WriteDouble(ms, value);
        }

        public static void Write(this Stream ms, bool value)
        {
            Streamer.WriteBool(ms, value);
        }

        /// <summary>
        /// Goes through Streamer.WriteByteArray and is read back by ReadByteArrayStream. By
        /// contrast, WriteByteArrayData writes the bytes raw, for fixed-size fields that are read
        /// with ReadByteArrayData.
        /// </summary>
        public static void Write(this Stream ms, byte[] value)
        {
            Streamer.WriteByteArray(ms, value);
        }


        public static void WriteByteArrayData(this Stream ms, byte[] value)
        {
            ms.Write(value, 0, value.Length);
        }

        public static void Write(this Stream ms, Guid value)
        {
            Streamer.WriteGuid(ms, value);
        }

        public static void Write(this Stream ms, DateTime value)
        {
            Streamer.WriteDateTime(ms, value);
        }

        /// <summary>
        /// Both DateTime overloads use Streamer.WriteDateTime, and ReadDateTimeStream returns
        /// DateTime? for either one.
        /// </summary>
        public static void Write(this Stream ms, DateTime? value)
        {
            Streamer.WriteDateTime(ms, value);
        }

        public static string ReadStringStream(this Stream ms)
        {
            return Streamer.ReadString(ms);
        }

        public static int ReadInt32Stream(this Stream ms)
        {
            return Streamer.ReadInt32(ms);
        }

        public static long ReadLongStream(this Stream ms)
        {
            return Streamer.ReadLong(ms);
        }

        public static double ReadDoubleStream(this Stream ms)
        {
            return Streamer.ReadDouble(ms);
        }

        public static bool ReadBoolStream(this Stream ms)
        {
            return Streamer.ReadBool(ms);
        }

        public static byte[] ReadByteArrayStream(this Stream ms)
        {
            return Streamer.ReadByteArray(ms);
        }

        /// <summary>
        /// Reads size bytes through Streamer.ReadBytes, pairing with WriteByteArrayData.
        /// </summary>
        public static byte[] ReadByteArrayData(this Stream s, int size)
        {
            return Streamer.ReadBytes(s, size) ;
        }

        public static Guid ReadGuidStream(this Stream ms)
        {
            return Streamer.ReadGuid(ms);
        }

        public static DateTime? ReadDateTimeStream(this Stream ms)
        {
            return Streamer.ReadDateTime(ms);
        }

        #endregion

        public static void ResetSimpleStream(this Stream ms)
        {
            ms.Position = 0;
        }

        /// <summary>
        /// Hashes from position 0 to the end whatever the current position is, and leaves the
        /// stream at its end, so the stream must be seekable.
        /// </summary>
        public static byte[] CalcHash(this Stream stream)
        {
            stream.Position = 0;
            using (var hasher = SHA1.Create())
            {
                return hasher.ComputeHash(stream);
            }
        }
    }
}
