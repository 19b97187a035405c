/*
 * Opens a file produced by PagedFileStreamWriter and exposes its unnamed pages as one forward-only
 * read stream. The constructor reads the footer from the end of the file, checks the marker and
 * version, and loads the data hash, the IV, the page table and the bookmarks. Reads draw from the
 * current decoded page, and when it runs out ReadNextPage loads the next unnamed page through
 * ReadPage. ReadPage reads the stored bytes, turns them back into raw data with
 * Streamer.RawMemoryStream and caches the result in a weak reference. Named pages are skipped by
 * sequential reading and fetched with ReadNamedPage, while bookmarks jump to a page and an offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BaseLibrary
{
    public class PagedFileStreamReader: Stream, IDisposable
    {
        FileStream fileStream = null;
        byte[] encryptionKey;
        byte[] encryptionIV;
        CompressionMode compressMode;
        bool encrypted;
        private PagedFileStreamReaderState state;
        /// <summary>
        /// Starts empty, so the first Read or ReadByte finds nothing and calls ReadNextPage.
        /// </summary>
        MemoryStream memoryStream = new MemoryStream();

        List<PagedFileStreamPageInfo> pageList = new List<PagedFileStreamPageInfo>();

        Dictionary<string, PagedFileStreamPageInfo> namedPages = new Dictionary<string, PagedFileStreamPageInfo>();
        const string eofIndicator = "$PF";

        int pagedFileStreamVersion = 0;
        private PagedFileStreamPageInfo currentPage;
        /// <summary>
        /// Sum of RawLength over the pages in the table, reported by Length.
        /// </summary>
        private long rawLength;
        /// <summary>
        /// Raw bytes of the unnamed pages before the current one. Position adds this to the offset
        /// within the current page.
        /// </summary>
        private long rawPositionOffset=0;

        List<PagedFileStreamBookMark> bookMarkList = new List<PagedFileStreamBookMark>();
        Dictionary<string, PagedFileStreamBookMark> bookMarkDictionary = new Dictionary<string, PagedFileStreamBookMark>();

        /// <summary>
        /// One slot per page, indexed by PageIndex and null until the page is first read. A weak
        /// reference lets a decoded page be garbage-collected once nothing else holds it, after
        /// which ReadPage decodes it again.
        /// </summary>
        List<WeakReference> pageReferences = new List<WeakReference>();

        /// <summary>
        /// Returns a new list, so changing it does not affect lookups by name.
        /// </summary>
        public List<string> GetNamedPagesTOC()
        {
            List<string> namedPageList = new List<string>();
            foreach (string key in namedPages.Keys)
            {
                namedPageList.Add(key);
            }

            return namedPageList;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int readCount = memoryStream.Read(buffer, offset, count);

            // A short read means the page ran out, so the rest comes from the following unnamed
            // page by recursion. For example, with count 100 and 30 bytes left, it reads 30, loads
            // the next page and asks it for 70 at offset + 30. The result falls below count only
            // when no unnamed page remains.
            if (readCount < count)
            {
                if (ReadNextPage())
                    readCount = readCount + Read(buffer, offset + readCount, count - readCount);
            }

            return readCount;
        }

        public override int ReadByte()
        {
            int length = memoryStream.ReadByte();

            // A value of -1 marks the end of the current page. It reaches the caller only when no
            // later unnamed page exists.
            if (length == -1)
            {
                if (ReadNextPage())
                {
                    length = ReadByte();
                }
            }

            return length;
        }

        /// <summary>
        /// Returns the decoded raw bytes of a page, and a readable cached stream is rewound to 0.
        /// The cached instance is shared, so the sequential stream, callers of ReadNamedPage and
        /// CheckHash can hold the same object and move each other's position.
        /// </summary>
        MemoryStream ReadPage(PagedFileStreamPageInfo page)
        {
            //return the memory stream if it's in  our cache
            int pageIndex = page.PageIndex;
            if (pageReferences[pageIndex] != null)
            {
                var cachedMem = pageReferences[pageIndex].Target as MemoryStream;
                if (cachedMem != null)
                {
                    if (cachedMem.CanRead)
                    {
                        cachedMem.Position = 0;
                    }
                    return cachedMem;
                }
            }

            // On a cache miss, reads the stored (cooked) bytes at the page's file offset. It then
            // undoes compression and encryption using the file's mode, the key and the IV.
            fileStream.Position = page.Position;

            var tempMem = new MemoryStream();
            var theBytes = new byte[page.CookedLength];

            fileStream.Read(theBytes, 0, page.CookedLength);
            tempMem.Write(theBytes, 0, page.CookedLength);

            var returnMem = Streamer.RawMemoryStream(tempMem, compressMode, encryptionKey, encryptionIV);
            //store it in our weak reference cache
            pageReferences[pageIndex] = new WeakReference(returnMem);

            //return raw memory
            return returnMem;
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
        }

        /// <summary>
        /// For example, after two unnamed pages of 524288 raw bytes each and 100 bytes into the
        /// third, Position is 1048676.
        /// </summary>
        public override long Position
        {
            get { return rawPositionOffset + memoryStream.Position; }
            set { throw new NotSupportedException(); }
        }

        public override long Length
        {
            get { return rawLength; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public string FileName
        {
            get { return _FileName; }
        }

        int currentPageIndex = -1;
        protected string _FileName = "";

        /// <summary>
        /// Takes the key the writer used. When no key is given, null is passed on to
        /// Streamer.RawMemoryStream.
        /// </summary>
        public PagedFileStreamReader(string fileName, byte[] _encryptionKey = null)
        {
            _FileName = fileName;
            ReaderInit(_FileName, _encryptionKey);
        }

        private void ReaderInit(string fileName, byte[] _encryptionKey = null)
        {
            encryptionKey = _encryptionKey;

            try
            {
                // FileShare.Read lets other readers open the same file at the same time.
                fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Seek to the end to read the footer
                fileStream.Position = fileStream.Length - eofIndicator.Length;
                byte[] d = Streamer.ReadBytes(fileStream, eofIndicator.Length);

                // The writer's Close writes this marker last, so a file that is cut short or of
                // another kind fails here.
                if (Encoding.ASCII.GetString(d) != eofIndicator)
                {
                    throw new InvalidDataException("EOF indicator not found in PagedFileStreamReader fileName:" + fileName);
                }

                // Version, data hash and IV are read in the order Close wrote them just before the
                // marker, so this offset must equal their combined stored size.
                fileStream.Position = fileStream.Length - eofIndicator.Length - 40;
                pagedFileStreamVersion = StreamExtensions.ReadInt32Stream(fileStream);
                dataHash = fileStream.ReadByteArrayData(Constants.HASH_SIZE);
                encryptionIV = fileStream.ReadByteArrayData(Constants.INITVECTOR_SIZE);
                if (pagedFileStreamVersion == 1)
                {
                    fileStream.Position = fileStream.Length - 56 ; //set position to PageInfoStart
                    // Reads the page table offset, the encryption flag and the compression mode,
                    // which Close writes just before the version.
                    long pageInfoStart = StreamExtensions.ReadLongStream(fileStream);
                    encrypted = StreamExtensions.ReadBoolStream(fileStream);
                    compressMode = (CompressionMode)StreamExtensions.ReadInt32Stream(fileStream);

                    fileStream.Position = pageInfoStart;

                    int pageCount = StreamExtensions.ReadInt32Stream(fileStream);
                    for (int i = 0; i < pageCount; i++)
                    {
                        var pageInfo = new PagedFileStreamPageInfo();
                        pageInfo.LoadFromStream(fileStream);
                        // PageIndex comes from table order, which is the writer's order, and it
                        // also indexes pageReferences.
                        pageInfo.PageIndex = pageList.Count;
                        pageList.Add(pageInfo);
                        // A repeated name keeps the first page, as the writer does.
                        if (pageInfo.PageName != null && !namedPages.ContainsKey(pageInfo.PageName))
                            namedPages.Add(pageInfo.PageName, pageInfo);

                        // Every page, named or not, adds to rawLength.
                        rawLength += pageInfo.RawLength;
                        //create an empty weak reference for this page
                        pageReferences.Add(null);
                    }

                    // The bookmark entries follow the page table directly.
                    int bookMarkCount = StreamExtensions.ReadInt32Stream(fileStream);
                    for (int i = 0; i < bookMarkCount; i++)
                    {
                        var bookMark = new PagedFileStreamBookMark();
                        bookMark.LoadFromStream(fileStream);
                        bookMarkList.Add(bookMark);
                        // For a duplicate bookmark name the first one is kept, as in the writer's
                        // dictionary.
                        if (!bookMarkDictionary.ContainsKey(bookMark.BookMarkName))
                            bookMarkDictionary.Add(bookMark.BookMarkName, bookMark);
                    }
                    //finally switch the state to open
                    state = PagedFileStreamReaderState.Open;
                }
                else
                {
                    // Any version other than 1 is rejected.
                    throw new InvalidDataException("Paged filestreamversion is invalid");
                }
            }
            catch (Exception)
            {
                // On any failure the file handle is released before the exception is rethrown,
                // because no reader is returned.
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
                throw;
            }

        }

        bool ReadNextPage()
        {
            // Scans forward from the current page. Because currentPageIndex starts at -1, the
            // first call begins at page 0.
            int pageIndex = currentPageIndex;
            while (pageIndex < pageList.Count - 1)
            {
                ++pageIndex;
                // Named pages are not part of the sequential data, so they are skipped.
                if (pageList[pageIndex].PageName == null)
                {
                    if (currentPage != null)
                    {
                        // The page being left is added to the offset before switching, which keeps
                        // Position continuous. For example, with pages [unnamed A, named B,
                        // unnamed C], moving on from A skips B, adds A's RawLength and loads C.
                        rawPositionOffset += currentPage.RawLength;
                    }

                    currentPageIndex = pageIndex;
                    currentPage = pageList[currentPageIndex];
                    memoryStream = ReadPage(currentPage);
                    return true;
                }
            }

            // When no unnamed page remains, the current page and the offset stay as they were.
            return false;
        }

        public MemoryStream ReadNamedPage(string pageName)
        {
            // An unknown name throws KeyNotFoundException.
            PagedFileStreamPageInfo page = namedPages[pageName];
            return ReadPage(page);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        private byte[] dataHash;

        /// <summary>
        /// Runs only once. Close may already have disposed fileStream, and disposing it again does
        /// nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
                if (disposing)
                {
                    fileStream.Dispose();
                }
            }
        }
        #endregion


        /// <summary>
        /// Checks each page's SHA-1 against its stored hash, then checks the SHA-1 of all page
        /// hashes joined together against the file hash. Reading goes on where it was.
        /// </summary>
        public bool CheckHash()
        {
            bool dataIsOk = true;
            // The current page's stream is the cached one that is hashed below.
            long readPosition = memoryStream.Position;

            //create a hasher for each page and a hasher for the entire stream
            SHA1 sha1 = SHA1.Create();
            var composedHash = new MemoryStream();


            // Checks pages in table order, named ones included, and stops the loop at the first
            // mismatch.
            foreach (PagedFileStreamPageInfo page in pageList.ToArray())
            {
                byte[] originalHash = page.Hash;

                MemoryStream pageStream = ReadPage(page);
                pageStream.Position = 0;
                // Hashes the decoded raw bytes, which is what the writer hashed before cooking
                // them.
                byte[] pageHash = sha1.ComputeHash(pageStream);

                if (originalHash == null || !pageHash.SequenceEqual(originalHash))
                {
                    dataIsOk = false;
                    break;
                }

                // Page hashes are joined in the same order the writer's CalcHash uses. With no
                // pages, both sides hash empty input and match.
                composedHash.Write(pageHash, 0, Constants.HASH_SIZE);

            }

            composedHash.Position = 0;
            if (dataHash == null || !sha1.ComputeHash(composedHash).SequenceEqual(dataHash))
            {
                dataIsOk = false;
            }

            // Restores the current page's position. Without this, the next Read would find the
            // page used up and jump to the next one.
            memoryStream.Position = readPosition;

            return dataIsOk;
        }

        public byte[] DataHash
        {
            get { return dataHash; }
        }

        public void Close()
        {
            if (state != PagedFileStreamReaderState.Closed)
            {
                //set the state so once we gotten here, we wont be called again
                state = PagedFileStreamReaderState.Closed;
                fileStream.Close();
                fileStream.Dispose();
            }
        }

        /// <summary>
        /// Moves to a bookmark's page and offset.
        /// </summary>
        public void GotoBookMark(string bookMarkName)
        {
            // An unknown name throws KeyNotFoundException, whereas TryGotoBookMark checks the name
            // first.
            PagedFileStreamBookMark bookMark = bookMarkDictionary[bookMarkName];

            //if we are not on the write page, load up the page.
            if (bookMark.PageIndex != currentPageIndex)
            {
                PagedFileStreamPageInfo page = pageList[bookMark.PageIndex];
                memoryStream = ReadPage(page);
                currentPageIndex = bookMark.PageIndex;
                currentPage = page;
                // Recomputed as the raw length of the unnamed pages before the target, the same
                // value ReadNextPage would have built. Sequential reading then continues after
                // this page.
                rawPositionOffset = pageList.Take(currentPageIndex).Where(p => p.PageName == null).Sum(p => (long)p.RawLength);
            }

            //Position the page at the correct position of the bookmkark we are moving to.
            memoryStream.Position = bookMark.Position;
        }

        public bool TryGotoBookMark(string bookMarkName)
        {
            if (!bookMarkDictionary.ContainsKey(bookMarkName))
            {
                return false;
            }

            GotoBookMark(bookMarkName);
            return true;

        }

        #region Nested type: PagedFileStreamReaderState

        /// <summary>
        /// Open is also the field's default value before ReaderInit sets it.
        /// </summary>
        private enum PagedFileStreamReaderState
        {
            Open,
            Closed
        }

        #endregion
    }
}
