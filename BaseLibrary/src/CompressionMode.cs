/*
 * Names the compression choices that Streamer's CookStream and RawStream methods accept.
 */
using System.Security.Cryptography;
using Ionic.Zip;
using Ionic.Zlib;

namespace BaseLibrary
{
    public enum CompressionMode
    {
        Uncompressed,
        LZMA,       //https://github.com/jeredbarnes/lzma-net
        ZLib,
    }
}
