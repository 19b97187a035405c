/*
 * Routes whole-stream compression and decompression by the library's CompressionMode: ZLib runs
 * through DotNetZip's ZlibStream, LZMA throws NotSupportedException, and any other value throws
 * NotImplementedException. Both directions read the source from position 0, whatever position the
 * caller left it at, and write into the destination starting at position 0. Compression puts the
 * source back where it was and leaves the destination positioned after the output. Decompression
 * leaves the source at 0 and rewinds the destination to 0 so it can be read.
 */
using System.IO;
using Ionic.Zlib;

namespace BaseLibrary
{
    public static class CompressionUtil
    {
        public static void CompressStream(CompressionMode mode, Stream source, Stream dest)
        {
            switch (mode)
            {
                case CompressionMode.LZMA:
                    throw new System.NotSupportedException("LZMA compression is not supported");
                case CompressionMode.ZLib:
                    ZipZLib(source, dest);
                    break;
                default:
                    throw new System.NotImplementedException("Unknown compression mode: " + mode.ToString());
            }
        }

        /// <summary>
        /// Unlike CompressStream, this rewinds the source first, so the position that UnzipZLib
        /// saves and restores is always 0.
        /// </summary>
        public static void UncompressStream(CompressionMode mode, Stream source, Stream dest)
        {
            //reset the source position
            source.Position = 0;

            switch (mode)
            {
                case CompressionMode.LZMA:
                    throw new System.NotSupportedException("LZMA compression is not supported");
                case CompressionMode.ZLib:
                    UnzipZLib(source, dest);
                    break;
                default:
                    throw new System.NotImplementedException("Unknown compression mode: " + mode.ToString());
            }
        }

        private static long ZipZLib(Stream sSource, Stream sDest)
        {
            // Saved so the caller's source position can be restored after the whole stream has
            // been read from the start.
            var originalSourcePosition = (int)sSource.Position;
            if (sSource.Position != 0)
            {
                sSource.Position = 0;
            }

            sDest.Position = 0;

            // With leaveOpen set to true, disposing the ZlibStream at the end of the using block
            // leaves sDest open. That disposal writes the final compressed block, so sDest.Length
            // is read only after it.
            using (Stream outStream = new ZlibStream(sDest, Ionic.Zlib.CompressionMode.Compress, CompressionLevel.Level8, true))
            {
                byte[] buffer = new byte[8192];
                int n;
                while ((n = sSource.Read(buffer, 0, buffer.Length)) != 0)
                {
                    outStream.Write(buffer, 0, n);
                }
            }

            var returnLength = sDest.Length;
            if (sSource.Position != originalSourcePosition)
            {
                sSource.Position = originalSourcePosition;
            }

            return returnLength;
        }

        private static long UnzipZLib(Stream sSource, Stream sDest)
        {
            var originalSourcePosition = (int)sSource.Position;
            if (sSource.Position != 0)
            {
                sSource.Position = 0;
            }

            byte[] buffer = new byte[8192];
            // Writing compressed bytes into a ZlibStream in Decompress mode inflates them into
            // sDest.
            Stream outStream = new ZlibStream(sDest, Ionic.Zlib.CompressionMode.Decompress);
            int n;
            while ((n = sSource.Read(buffer, 0, buffer.Length)) != 0)
            {
                outStream.Write(buffer, 0, n);
            }

            var returnLength = sDest.Length;
            // Rewound so the caller can read the inflated data at once.
            sDest.Position = 0;
            if (sSource.Position != originalSourcePosition)
            {
                sSource.Position = originalSourcePosition;
            }

            return returnLength;
        }
    }
}
