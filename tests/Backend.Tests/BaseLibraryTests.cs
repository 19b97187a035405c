/*
 * Exercises the base library's stream helpers end to end: typed binary values written and read
 * back in the same order, length checks on short or bad input, cooking and restoring streams with
 * zlib and a key and init vector, and paged files with bookmarks, named pages and a data hash. Hex
 * conversion, PBKDF2 password hashing, random keys and collection byte serialization are checked
 * as well. Each test builds its own data, and the paged-file tests use uniquely named files in the
 * temp folder.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using BaseLibrary;
using MelteNix;
using Xunit;

namespace Backend.Tests
{
    public class BaseLibraryTests
    {
        /// <summary>
        /// The fixed seed 7 gives the same bytes on every run, and each byte is one of the eight
        /// letters 'a' through 'h'.
        /// </summary>
        static byte[] SampleBytes(int length)
        {
            var random = new Random(7);
            // Text-like bytes, so that zlib has something to compress.
            return Enumerable.Range(0, length).Select(i => (byte)('a' + random.Next(8))).ToArray();
        }

        /// <summary>
        /// Every read consumes bytes, so the reads must mirror the writes in type and order; one
        /// mismatch shifts every value after it.
        /// </summary>
        [Fact]
        public void TypedValuesReadBackInOrder()
        {
            var guid = Guid.NewGuid();
            var when = new DateTime(2026, 12, 14, 9, 30, 0);
            var ms = new MemoryStream();
            ms.Write(-42);
            // 4000000000 is above int.MaxValue, so it tests that the unsigned value is kept.
            Streamer.WriteUInt(ms, 4000000000);
            // This writes the two bytes BitConverter gives, which the ReadUInt16 call below reads
            // back as 65000.
            ms.WriteByteArrayData(BitConverter.GetBytes((ushort)65000));
            ms.Write(long.MinValue);
            ms.Write(3.25);
            ms.Write(true);
            ms.Write(false);
            // The non-ASCII é checks that the string encoding survives the round trip.
            ms.Write("héllo");
            Streamer.WriteByteArray(ms, new byte[] { 1, 2, 3 });
            ms.Write(guid);
            ms.Write(when);
            // A null date and a zero-tick date are both read back as null, so the two cannot be
            // told apart after a round trip.
            ms.Write((DateTime?)null);
            ms.Write(new DateTime(0));

            // The stream is rewound, because reading starts at the current position, which is the
            // end after writing.
            ms.Position = 0;
            Assert.Equal(-42, ms.ReadInt32Stream());
            Assert.Equal(4000000000u, Streamer.ReadUInt32(ms));
            Assert.Equal((ushort)65000, Streamer.ReadUInt16(ms));
            Assert.Equal(long.MinValue, ms.ReadLongStream());
            Assert.Equal(3.25, ms.ReadDoubleStream());
            Assert.True(ms.ReadBoolStream());
            Assert.False(ms.ReadBoolStream());
            Assert.Equal("héllo", ms.ReadStringStream());
            Assert.Equal(new byte[] { 1, 2, 3 }, ms.ReadByteArrayStream());
            Assert.Equal(guid, ms.ReadGuidStream());
            Assert.Equal(when, ms.ReadDateTimeStream());
            Assert.Null(ms.ReadDateTimeStream());
            Assert.Null(Streamer.ReadDateTime(ms));
        }

        /// <summary>
        /// Each buffer is short: 2 of 4 bytes for an int, 7 of 8 for a long, 3 of 8 for a double.
        /// Assert.Throws matches the exact type, so these must be a plain Exception and not a
        /// subclass.
        /// </summary>
        [Fact]
        public void ShortReadsAndBadLengthPrefixesThrow()
        {
            Assert.Throws<Exception>(() => Streamer.ReadInt32(new MemoryStream(new byte[2])));
            Assert.Throws<Exception>(() => Streamer.ReadLong(new MemoryStream(new byte[7])));
            Assert.Throws<Exception>(() => Streamer.ReadDouble(new MemoryStream(new byte[3])));

            var negative = new MemoryStream();
            // A length prefix of -5 is written as a plain Int32 and then read as a byte-array
            // length.
            Streamer.WriteInt32(negative, -5);
            negative.Position = 0;
            Assert.Throws<Exception>(() => Streamer.ReadByteArray(negative));

            var tooLong = new MemoryStream();
            // The prefix claims 100 bytes, but only 10 follow.
            Streamer.WriteInt32(tooLong, 100);
            tooLong.WriteByteArrayData(new byte[10]);
            tooLong.Position = 0;
            Assert.Throws<Exception>(() => Streamer.ReadString(tooLong));
        }

        [Fact]
        public void CookedStreamComesBackRaw()
        {
            var plain = SampleBytes(20000);
            var key = Utilities.NewKey();
            var iv = Utilities.NewInitVector();

            // 20000 bytes drawn from eight letters compress well, and the length check below can
            // only hold if compression runs before encryption, since encrypted bytes barely
            // compress.
            var cooked = Streamer.CookStream(new MemoryStream(plain), CompressionMode.ZLib, key, iv);
            Assert.NotEqual(plain, cooked.ToArray());
            Assert.True(cooked.Length < plain.Length);

            // Each restore gets a fresh stream over a copy, because reading consumes the source.
            Assert.Equal(plain, Streamer.RawStream(new MemoryStream(cooked.ToArray()), CompressionMode.ZLib, key, iv).ToArray());
            Assert.Equal(plain, Streamer.RawMemoryStream(new MemoryStream(cooked.ToArray()), CompressionMode.ZLib, key, iv).ToArray());

            // Compression alone, and encryption alone.
            var zipped = Streamer.CookStream(new MemoryStream(plain), CompressionMode.ZLib);
            // A null key and init vector restore through decompression alone.
            Assert.Equal(plain, Streamer.RawMemoryStream(zipped, CompressionMode.ZLib, null, null).ToArray());
            var encrypted = Streamer.CookStream(new MemoryStream(plain), CompressionMode.Uncompressed, key, iv);
            Assert.Equal(plain, Streamer.RawMemoryStream(encrypted, CompressionMode.Uncompressed, key, iv).ToArray());
        }

        [Fact]
        public void CookingRefusesLzmaAndAWrongKeyGivesNoPlainBytes()
        {
            var plain = SampleBytes(5000);
            // LZMA is refused in both directions with NotSupportedException.
            Assert.Throws<NotSupportedException>(() => Streamer.CookStream(new MemoryStream(plain), CompressionMode.LZMA));
            Assert.Throws<NotSupportedException>(() => CompressionUtil.UncompressStream(CompressionMode.LZMA, new MemoryStream(plain), new MemoryStream()));

            var iv = Utilities.NewInitVector();
            var cooked = Streamer.CookStream(new MemoryStream(plain), CompressionMode.ZLib, Utilities.NewKey(), iv).ToArray();
            // If decryption throws, wrong stays null and the assert below still holds; if it
            // returns bytes, they must differ from the plain bytes.
            byte[] wrong = null;
            try
            {
                wrong = Streamer.RawStream(new MemoryStream(cooked), CompressionMode.ZLib, Utilities.NewKey(), iv).ToArray();
            }
            catch (Exception)
            {
                // Bad padding or a broken zlib stream: either way no plain bytes.
            }
            Assert.NotEqual(plain, wrong);
        }

        [Fact]
        public void WholeStreamCompressesAndUncompresses()
        {
            var plain = SampleBytes(30000);
            var source = new MemoryStream(plain);
            var compressed = new MemoryStream();
            CompressionUtil.CompressStream(CompressionMode.ZLib, source, compressed);
            Assert.True(compressed.Length < plain.Length);

            var restored = new MemoryStream();
            CompressionUtil.UncompressStream(CompressionMode.ZLib, compressed, restored);
            // UncompressStream leaves the output stream rewound to 0.
            Assert.Equal(0, restored.Position);
            Assert.Equal(plain, restored.ToArray());
        }

        [Fact]
        public void PagedFileReadsBackAcrossPagesWithNamedPagesAndBookmarks()
        {
            var fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".paged");
            var key = Utilities.NewKey();
            // 600 * 1024 = 614400 bytes, enough for the data to run over more than one page.
            var first = SampleBytes(600 * 1024);
            var second = Encoding.UTF8.GetBytes("after the bookmark");
            long finalLength;
            byte[] writtenHash;
            using (var writer = new PagedFileStreamWriter(fileName, CompressionMode.ZLib, key))
            {
                writer.Write(first, 0, first.Length);
                // "second" is bookmarked twice. The reads after TryGotoBookMark and GotoBookMark
                // both start at "after the bookmark", so the first position is the one kept.
                writer.AddBookMark("second");
                writer.Write(second, 0, second.Length);
                writer.AddBookMark("second");
                // The current data page is finished before the named pages are written after it.
                writer.FinishCurrentPage();
                writer.WriteNamedPage("settings", new MemoryStream(Encoding.UTF8.GetBytes("named page")));
                writer.WriteNamedPage("more", new MemoryStream(new byte[] { 9 }));
                // A repeated named page: ReadNamedPage still returns "named page", and the name is
                // listed once in the table of contents.
                writer.WriteNamedPage("settings", new MemoryStream(Encoding.UTF8.GetBytes("a repeated name")));
                // Close runs before FinalLength and DataHash are read, while the writer is still
                // in scope.
                writer.Close();
                finalLength = writer.FinalLength;
                writtenHash = writer.DataHash;
            }
            // FinalLength matches the size of the file on disk.
            Assert.Equal(new FileInfo(fileName).Length, finalLength);

            using (var reader = new PagedFileStreamReader(fileName, key))
            {
                Assert.True(reader.CanRead);
                Assert.True(reader.CheckHash());
                Assert.Equal(writtenHash, reader.DataHash);
                Assert.Equal(new[] { "more", "settings" }, reader.GetNamedPagesTOC().OrderBy(n => n));
                Assert.Equal("named page", Encoding.UTF8.GetString(reader.ReadNamedPage("settings").ToArray()));

                var all = new MemoryStream();
                // A one-byte read followed by CheckHash does not disturb the read position: CopyTo
                // still yields every remaining byte.
                all.WriteByte((byte)reader.ReadByte());
                Assert.True(reader.CheckHash());
                reader.CopyTo(all);
                Assert.Equal(first.Concat(second).ToArray(), all.ToArray());
                // Position counts plain bytes, 614400 + 18 = 614418, and not compressed file
                // bytes.
                Assert.Equal(all.Length, reader.Position);

                Assert.False(reader.TryGotoBookMark("missing"));
                Assert.True(reader.TryGotoBookMark("second"));
                Assert.Equal("after the bookmark", new StreamReader(reader).ReadToEnd());
                reader.GotoBookMark("second");
                Assert.Equal((int)'a', reader.ReadByte());
            }

            // Closed through a wrapping writer, the footer is still written.
            using (var text = new StreamWriter(new PagedFileStreamWriter(fileName, CompressionMode.ZLib)))
            {
                text.Write("through a StreamWriter");
            }
            // A file written without a key is read without one.
            using (var reader = new PagedFileStreamReader(fileName))
            {
                Assert.Equal("through a StreamWriter", new StreamReader(reader).ReadToEnd());
            }
        }

        [Fact]
        public void PagedFileWithStringKeyReadsWithItsBytes()
        {
            var fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".paged");
            const string key = "0123456789abcdef0123456789abcdef";
            var data = SampleBytes(1000);
            using (var writer = new PagedFileStreamWriter(fileName, CompressionMode.ZLib, key))
            {
                writer.Write(data, 0, data.Length);
            }
            // The string key is read back as its UTF-8 bytes; 32 ASCII characters give 32 bytes,
            // the same length as NewKey.
            using (var reader = new PagedFileStreamReader(fileName, Encoding.UTF8.GetBytes(key)))
            {
                var all = new MemoryStream();
                reader.CopyTo(all);
                Assert.Equal(data, all.ToArray());
            }
        }

        [Fact]
        public void PagedFileRejectsAMissingFooterAndAChangedPage()
        {
            var noFooter = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".paged");
            File.WriteAllText(noFooter, "this is not a paged file");
            // A file with no footer fails in the constructor with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new PagedFileStreamReader(noFooter));

            var fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".paged");
            var data = SampleBytes(2000);
            using (var writer = new PagedFileStreamWriter(fileName, CompressionMode.Uncompressed))
            {
                writer.Write(data, 0, data.Length);
            }
            var bytes = File.ReadAllBytes(fileName);
            // Flipping every bit of byte 10 in an uncompressed file still lets the reader open the
            // file, but CheckHash detects the change.
            bytes[10] ^= 0xFF;
            File.WriteAllBytes(fileName, bytes);
            using (var reader = new PagedFileStreamReader(fileName))
            {
                Assert.False(reader.CheckHash());
            }
        }

        [Fact]
        public void HexConvertsBothWays()
        {
            // ToHex writes uppercase, and FromHex accepts lowercase.
            Assert.Equal("0AFF", HexConvert.ToHex(new byte[] { 0x0A, 0xFF }));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, HexConvert.FromHex("0aff"));
            // Strings go through UTF-8, so 'A' is 41 and 'é' is C3 A9.
            Assert.Equal("41C3A9", HexConvert.ToHex("Aé"));
            Assert.Equal("Aé", HexConvert.FromHexToString("41C3A9"));
            var guid = Guid.NewGuid();
            Assert.Equal(guid, HexConvert.FromHexToGuid(HexConvert.ToHex(guid)));
        }

        [Fact]
        public void HexRejectsANonHexCharacter()
        {
            // The bad character is tested in the first and in the second position of a pair.
            Assert.Throws<Exception>(() => HexConvert.FromHex("ZZ"));
            Assert.Throws<Exception>(() => HexConvert.FromHex("0G"));
        }

        [Fact]
        public void PasswordHashesDependOnPasswordAndSalt()
        {
            var salt = PBKDF2.GenerateSalt();
            // Salts and hashes are both KEY_SIZE bytes long.
            Assert.Equal(Constants.KEY_SIZE, salt.Length);
            Assert.NotEqual(salt, PBKDF2.GenerateSalt());

            var hash = PasswordHasher.HashPassword("secret", salt);
            Assert.Equal(Constants.KEY_SIZE, hash.Length);
            Assert.Equal(hash, PasswordHasher.HashPassword("secret", salt));
            // PasswordHasher gives the same result as PBKDF2 over the password's UTF-8 bytes with
            // 50000 iterations.
            Assert.Equal(hash, PBKDF2.HashPassword(Encoding.UTF8.GetBytes("secret"), salt, 50000));
            Assert.NotEqual(hash, PasswordHasher.HashPassword("secret", PBKDF2.GenerateSalt()));
            // Passwords are case-sensitive.
            Assert.NotEqual(hash, PasswordHasher.HashPassword("Secret", salt));
        }

        [Fact]
        public void KeysAndCollections()
        {
            // Keys are 32 bytes, init vectors 16 bytes, and registration codes 5 characters long.
            Assert.Equal(32, Utilities.NewKey().Length);
            Assert.Equal(16, Utilities.NewInitVector().Length);
            Assert.Equal(5, Utilities.NewRegCode().Length);
            Assert.NotEqual(Utilities.NewKey(), Utilities.NewKey());

            var items = new ObservableCollection<DataPathsObject>
            {
                new DataPathsObject { prioryear_datafolder = "2025", currentyear_datafolder = "2026" },
                new DataPathsObject { depr_program_path = "/depr" },
            };
            // The round trip keeps the count and order of the items, and each item's set fields.
            var loaded = Utilities.LoadCollectionFromByteArray<DataPathsObject>(items.SaveCollectionToByteArray());
            Assert.Equal(2, loaded.Count);
            Assert.Equal("2026", loaded[0].currentyear_datafolder);
            Assert.Equal("/depr", loaded[1].depr_program_path);
        }
    }
}
