/*
 * Writes a paged file that PagedFileStreamReader reads back. Written bytes collect in an in-memory
 * page, and when the next write would exceed maxPageSize (512 KiB) WritePage flushes it. WritePage
 * hashes the raw bytes with SHA-1, cooks them through Streamer.CookStream with the compression
 * mode, key and IV, appends them to the file and records a PagedFileStreamPageInfo. Named pages
 * skip the buffer and are written whole at once, and bookmarks wait in a pending list until the
 * page they point into is flushed. Close flushes the last page, then writes the page table, the
 * bookmarks and a fixed footer that ends in the marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BaseLibrary
{
    public class PagedFileStreamWriter: Stream, IDisposable
    {
        FileStream fileStream = null;
        byte[] encryptionKey;
        byte[] encryptionIV;
        CompressionMode compressMode;
        bool encrypt;
        private PagedFileStreamWriterState state;
        /// <summary>
        /// Upper limit on an unnamed page's raw size. FinishCurrentPage and Close can write shorter
        /// pages.
        /// </summary>
        const int maxPageSize = 1024 * 512;
        /// <summary>
        /// Stored in the footer, and the reader accepts only this value.
        /// </summary>
        const int pagedFileStreamVersion = 1;

        MemoryStream memoryStream = new MemoryStream();

        List<PagedFileStreamPageInfo> pageList = new List<PagedFileStreamPageInfo>();

        Dictionary<string, PagedFileStreamPageInfo> namedPages = new Dictionary<string, PagedFileStreamPageInfo>();
        /// <summary>
        /// Bookmarks added since the last flush, which have no page index yet.
        /// </summary>
        List<PagedFileStreamBookMark> pendingBookMarkList = new List<PagedFileStreamBookMark>();
        List<PagedFileStreamBookMark> bookMarkList = new List<PagedFileStreamBookMark>();
        Dictionary<string, PagedFileStreamBookMark> bookMarkDictionary = new Dictionary<string, PagedFileStreamBookMark>();

        const string eofIndicator = "$PF";
        /// <summary>
        /// File length taken in Close, before the file stream is closed.
        /// </summary>
        long finalLength = 0;

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void Flush()
        {
            fileStream.Flush();
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public long FinalLength
        {
            get
            {
                if (state != PagedFileStreamWriterState.Closed)
                {
                    throw new InvalidOperationException("Cant get final length before close");
                }
                return finalLength;
            }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanRead
        {
            get { return false; }
        }

        /// <summary>
        /// The key string's UTF-8 bytes are used directly as the key, and a null string throws in
        /// GetBytes.
        /// </summary>
        public PagedFileStreamWriter(string fileName, CompressionMode _compressionMode, string _encryptionKey)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            byte[] encryptionKeyBytes = utf8.GetBytes(_encryptionKey);

            WriterInit(fileName, _compressionMode, encryptionKeyBytes);
        }

        /// <summary>
        /// A null key turns encryption off and is passed as null to Streamer.CookStream.
        /// </summary>
        public PagedFileStreamWriter(string fileName, CompressionMode _compressionMode, byte[] _encryptionKey = null)
        {
            WriterInit(fileName, _compressionMode, _encryptionKey);
        }

        private void WriterInit(string fileName, CompressionMode _compressionMode, byte[] _encryptionKey = null)
        {
            encryptionKey = _encryptionKey;
            encrypt = (encryptionKey != null);
            // A new IV for each file, stored in the footer so the reader can decrypt.
            encryptionIV = Utilities.NewInitVector();
            compressMode = _compressionMode;


            try
            {
                //create the directory if it doesnt exist.
                var fileNameDir = Path.GetDirectoryName(fileName);

                // Creates any missing parent directories first.
                if (fileNameDir != null) Directory.CreateDirectory(fileNameDir);

                // FileMode.Create replaces an existing file of the same name.
                fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                state = PagedFileStreamWriterState.Open;
            }
            catch (Exception)
            {
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
                throw;
            }

        }

        /// <summary>
        /// Writes a whole stream as one named page at once, without touching the unnamed page being
        /// buffered, so its bytes land in the file before that page. It takes the next PageIndex,
        /// and sequential reading skips it.
        /// </summary>
        public void WriteNamedPage(string pageName, MemoryStream streamToWrite)
        {
            //compute the hash
            SHA1 sha1 = SHA1.Create();
            // The hash covers the whole stream from position 0, and the caller's position is kept.
            long originalPosition = streamToWrite.Position;
            streamToWrite.Position = 0;
            byte[] pageHash = sha1.ComputeHash(streamToWrite);
            streamToWrite.Position = originalPosition;
            // RawLength is the stream's full length, not just what remains after its current
            // position.
            var pageInfo = new PagedFileStreamPageInfo
            {
                PageIndex = pageList.Count,
                PageName = pageName,
                Position = fileStream.Position,
                RawLength = (int)streamToWrite.Length,
                Hash = pageHash

            };

            var tempMemory = Streamer.CookStream(streamToWrite, compressMode, encryptionKey, encryptionIV);
            pageInfo.CookedLength = (int)tempMemory.Length;
            tempMemory.CopyTo(fileStream);
            pageList.Add(pageInfo);
            // A repeated name still gets its own page, but looking up that name returns the first
            // one.
            if (!namedPages.ContainsKey(pageName))
                namedPages.Add(pageName, pageInfo);
        }

        /// <summary>
        /// Copies what remains of a seekable stream. If this would overflow the page, it fills the
        /// page to exactly maxPageSize, flushes it and handles the rest by recursion. For example,
        /// with 500000 bytes buffered and 100000 remaining, 24288 bytes complete the page, which is
        /// written, and the other 75712 go into a new buffer.
        /// </summary>
        public void Write(Stream streamToWrite)
        {
            long totalRemain = streamToWrite.Length - streamToWrite.Position;
            if (memoryStream.Length + totalRemain > maxPageSize)
            {
                int bytesToWrite = maxPageSize - (int)memoryStream.Length;
                byte[] remainder = new byte[bytesToWrite];
                streamToWrite.Read(remainder, 0, bytesToWrite);
                memoryStream.Write(remainder, 0, bytesToWrite);

                WritePage();
                Write(streamToWrite);
            }
            else
            {
                streamToWrite.CopyTo(memoryStream);
            }
        }

        public override void WriteByte(byte theValue)
        {
            // Flushes the page only when one more byte would not fit, so a full buffer can wait
            // until the next write or Close.
            if (memoryStream.Length + 1 > maxPageSize)
            {
                WritePage();
                WriteByte(theValue);
            }
            else
            {
                memoryStream.WriteByte(theValue);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            long totalRemain = count;
            // Splits the data the same way as Write(Stream). For example, 1000000 bytes into an
            // empty buffer write 524288, flush, then recurse with 475712 bytes, which fit.
            if (memoryStream.Length + totalRemain > maxPageSize)
            {

                int bytesToWrite = maxPageSize - (int)memoryStream.Length;
                memoryStream.Write(buffer, offset, bytesToWrite);

                WritePage();

                Write(buffer, offset + bytesToWrite, count - bytesToWrite);
            }
            else
            {
                memoryStream.Write(buffer, offset, count);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        bool disposed = false;

        /// <summary>
        /// Runs only once. An open writer is closed first so the footer gets written, and the
        /// finally block disposes the file stream even if Close throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
                try
                {
                    if (state== PagedFileStreamWriterState.Open)
                    {
                        Close();
                    }
                }
                finally
                {
                    if (disposing)
                    {
                        fileStream.Dispose();
                    }
                }
            }
        }
        #endregion

        void WritePage()
        {
            // An empty buffer produces no page, so pending bookmarks stay pending until a later
            // page has data.
            if (memoryStream.Length == 0)
            {
                return;
            }

            //compute hash
            SHA1 sha1 = SHA1.Create();
            // Rewinds so the hash covers the whole buffer.
            memoryStream.Position = 0;
            var pageInfo = new PagedFileStreamPageInfo
            {
                PageIndex = pageList.Count,
                Position = fileStream.Position,
                RawLength = (int)memoryStream.Length,
                Hash = sha1.ComputeHash(memoryStream)
            };

            //transfer all pending bookmarks to this page
            foreach (var bookMark in pendingBookMarkList)
            {
                // Each pending bookmark belongs to the page being written now, which takes index
                // pageList.Count.
                bookMark.PageIndex = pageList.Count;
                bookMarkList.Add(bookMark);
                // As with named pages, only the first bookmark of a name can be looked up.
                if (!bookMarkDictionary.ContainsKey(bookMark.BookMarkName))
                    bookMarkDictionary.Add(bookMark.BookMarkName, bookMark);
            }
            //clear the pendingbookmarglist
            pendingBookMarkList.Clear();

            //write this memory stream to the final file
            var tempMemory = Streamer.CookStream(memoryStream, compressMode, encryptionKey, encryptionIV);
            // The cooked size is how many bytes the reader reads back from Position.
            pageInfo.CookedLength = (int)tempMemory.Length;
            tempMemory.CopyTo(fileStream);
            pageList.Add(pageInfo);

            tempMemory.Dispose();
            // CookStream may return the buffer itself, in which case one Dispose covers both.
            if (tempMemory != memoryStream)
                memoryStream.Dispose();
            // A new buffer for the next page.
            memoryStream = new MemoryStream();
        }

        /// <summary>
        /// Returns the SHA-1 of all page hashes joined in page order, named pages included, which
        /// the reader's CheckHash rebuilds the same way. With no pages it hashes empty input.
        /// </summary>
        protected byte[] CalcHash()
        {
            SHA1 sha1 = SHA1.Create();
            MemoryStream composedHash = new MemoryStream();

            //read all page information
            foreach (PagedFileStreamPageInfo page in pageList.ToArray())
            {
                byte[] pageHash = page.Hash;
                composedHash.Write(pageHash, 0, pageHash.Length);
            }
            composedHash.Position = 0;
            return sha1.ComputeHash(composedHash);
        }

        private byte[] dataHash;
        public byte[] DataHash
        {
            get
            {
                if (state!=PagedFileStreamWriterState.Closed)
                {
                    throw new InvalidOperationException("Cant get hash before calling close");
                }
                return dataHash;
            }
        }

        /// <summary>
        /// Flushes buffered data as its own page so that later writes start a new page. It does
        /// nothing when the buffer is empty.
        /// </summary>
        public void FinishCurrentPage()
        {
            WritePage();
        }

        public void AddBookMark(string bookMarkName)
        {
            PagedFileStreamBookMark bookMark = new PagedFileStreamBookMark();
            bookMark.BookMarkName = bookMarkName;
            // The offset within the current buffer, which is where the next byte goes because
            // writes only append. WritePage fills in the page index later.
            bookMark.Position = (int)memoryStream.Position;
            pendingBookMarkList.Add(bookMark);
        }

        public void Close()
        {
            if (state != PagedFileStreamWriterState.Closed)
            {
                // Flushes the last partial page so that its hash is part of the data hash.
                WritePage();
                dataHash = CalcHash();

                //store the position of the fileheader
                long fileHeaderStart = fileStream.Position;
                // From here the layout must mirror ReaderInit: page count and entries, then
                // bookmark count and entries, then the footer, which the reader finds at fixed
                // offsets from the end.
                fileStream.Write(pageList.Count);
                foreach (PagedFileStreamPageInfo pageInfo in pageList)
                {
                    pageInfo.SaveToStream(fileStream);
                }

                //write the bookmark information
                fileStream.Write(bookMarkList.Count);
                foreach (PagedFileStreamBookMark bookMark in bookMarkList)
                {
                    bookMark.SaveToStream(fileStream);
                }

                //write post information
                fileStream.Write(fileHeaderStart);
                // The table offset, encryption flag and compression mode sit where the reader's
                // offset from the end expects them, so their order and types must not change.
                fileStream.Write(encrypt);
                fileStream.Write((int)compressMode);

                //write file format version
                fileStream.Write(pagedFileStreamVersion);

                //write the hash of the entire data for a quicker integrity check
                fileStream.WriteByteArrayData(dataHash);
                // Hash and IV are written raw with no length prefix, because the reader reads them
                // at fixed sizes.
                fileStream.WriteByteArrayData(encryptionIV);
                // The marker goes last, and ReaderInit rejects any file that does not end with it.
                fileStream.Write(Encoding.ASCII.GetBytes(eofIndicator), 0, eofIndicator.Length);
                //set the state to closed
                state = PagedFileStreamWriterState.Closed;
                finalLength = fileStream.Length;
                fileStream.Close();
                fileStream.Dispose();
            }
        }

        #region Nested type: PagedFileStreamWriterState

        /// <summary>
        /// Open is also the field's default value before WriterInit sets it.
        /// </summary>
        private enum PagedFileStreamWriterState
        {
            Open,
            Closed
        }

        #endregion
    }
}
