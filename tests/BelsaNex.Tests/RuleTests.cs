/*
 * Unit tests that build small CoffeeFile trees in memory and check how child counts, category
 * links, inbox deletes and storage free space change as nodes are added and removed. Two further
 * tests drive real transfers through a PhoneLink fixture, and one drives an MtpTransaction over a
 * fake link. Folder, File and WithStorages build fresh nodes and a two-storage file system for
 * each test, so the tests share no state and may run in any order.
 */
using BelsaNex.Common;
using BelsaNex.Mtp;
using BelsaNex.Storage;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace BelsaNex.Tests
{
    /// <summary>
    /// The rules the jobs rest on: counts, categories, the inbox and free space in the file cache,
    /// and the error paths of transfers.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The category values are also the category roots' handles: IsRootHandle(PICTURES) is
        /// asserted true.
        /// </summary>
        const uint PICTURES = (uint)CoffeeFileCategory.PITCTURE;
        const uint DOCUMENTS = (uint)CoffeeFileCategory.DOCUMENT;

        /// <summary>
        /// childNum seeds the folder's own ChildNum, which counts toward its parent when the folder
        /// is added.
        /// </summary>
        static CoffeeFile Folder(CoffeeFile parent, uint handle, int childNum = 0)
        {
            CoffeeFileBasicProperties props = new CoffeeFileBasicProperties();
            props.IsFolder = true;
            props.ChildNum = childNum;
            return new CoffeeFile(parent, handle, props);
        }

        /// <summary>
        /// Only Size is set; a size of 0 leaves storage free space unchanged on add and delete.
        /// </summary>
        static CoffeeFile File(CoffeeFile parent, uint handle, ulong size = 0)
        {
            CoffeeFileBasicProperties props = new CoffeeFileBasicProperties();
            props.Size = size;
            return new CoffeeFile(parent, handle, props);
        }

        static CoffeeFileSystem WithStorages(out CoffeeStorage primary)
        {
            CoffeeFileSystem fs = new CoffeeFileSystem();
            // Capacity 4096 is shown as "4 KB" and free space 1000 as "1000 B", so adding a
            // 100-byte file brings Free to "900 B".
            primary = new CoffeeStorage(1, new MtpStorageInfo { StorageType = 3, MaxCapability = 4096, FreeSpaceInBytes = 1000 });
            fs.AddStorage(primary);
            fs.AddStorage(new CoffeeStorage(2, new MtpStorageInfo { StorageType = 15 }));
            return fs;
        }

        [Fact]
        public void FolderCountsFilesThroughTheSubtreeAndClampsAtZero()
        {
            CoffeeFile folder = Folder(null, 10);
            CoffeeFile sub = Folder(folder, 11, 3);

            // The parent's ChildNum becomes 4: the subfolder's seeded 3 plus the file.
            // ChildNum_No_Cate counts only the two direct children.
            Assert.True(folder.Add(sub));
            Assert.True(folder.Add(File(folder, 12)));
            // A second child with an existing handle is refused and leaves both counts unchanged.
            Assert.False(folder.Add(File(folder, 12)));
            Assert.Equal(4, folder.BasicProperties.ChildNum);
            Assert.Equal(2, folder.BasicProperties.ChildNum_No_Cate);

            // Raising sub's count to 9 makes the removal subtract more than the parent's 4, and
            // the count is held at 0 instead of going negative.
            sub.BasicProperties.ChildNum = 9;
            folder.Remove(sub);
            Assert.Equal(0, folder.BasicProperties.ChildNum);
            Assert.Equal(1, folder.BasicProperties.ChildNum_No_Cate);
        }

        [Fact]
        public void AddAndDeleteWalkTheParentsAndTheFreeSpace()
        {
            CoffeeStorage primary;
            CoffeeFileSystem fs = WithStorages(out primary);
            // A category root with handle 2 and category DOCUMENTS; a file added with that
            // category is linked under it as well as under its own parent.
            CoffeeFile docs = new CoffeeFile(null, 2, DOCUMENTS, new CoffeeFileBasicProperties());
            CoffeeFile top = Folder(null, 30);
            CoffeeFile inner = Folder(top, 31);
            fs.Add(docs);
            fs.Add(top);
            fs.Add(inner);
            CoffeeFile doc = File(inner, 40, 100);

            fs.Add(doc, DOCUMENTS);
            Assert.Same(doc, inner.Find(40));
            Assert.Same(doc, docs.Find(40));
            // top gains 1 from a file two levels down, so the count is raised on every ancestor.
            Assert.Equal(1, top.BasicProperties.ChildNum);
            Assert.Equal("900 B", primary.Free);
            // The same handle added again, as through a second parent, takes no space twice.
            fs.Add(doc, true);
            Assert.Equal("900 B", primary.Free);

            // Delete reverses every step: the lookup entry, both parent links, the ancestor count
            // and the 100 bytes of free space.
            fs.Delete(doc);
            Assert.Null(fs.Get(40));
            Assert.Null(inner.Find(40));
            Assert.Null(docs.Find(40));
            Assert.Equal(0, top.BasicProperties.ChildNum);
            Assert.Equal("1000 B", primary.Free);
            // SpaceInfo is free space, a slash, then capacity.
            Assert.Equal("1000 B/4 KB", primary.SpaceInfo);
        }

        [Fact]
        public void AnAlbumLeftEmptyLeavesThePictureCategory()
        {
            CoffeeStorage primary;
            CoffeeFileSystem fs = WithStorages(out primary);
            CoffeeFile pictures = new CoffeeFile(null, 2, PICTURES, new CoffeeFileBasicProperties());
            CoffeeFile album = Folder(pictures, 50);
            fs.Add(pictures);
            fs.Add(album);
            CoffeeFile photo = File(album, 51);
            fs.Add(photo);

            Assert.True(CoffeeFile.IsRootHandle(PICTURES));
            Assert.False(CoffeeFile.IsRootHandle(50));
            // The album takes its category from the pictures root it sits under.
            Assert.Equal(PICTURES, album.CategoryID);
            // Deleting the album's only photo unlinks the album from the category root, but fs.Get
            // still returns the album and the root.
            fs.Delete(photo);
            Assert.Null(pictures.Find(50));
            Assert.Same(album, fs.Get(50));
            Assert.Same(pictures, fs.Get(PICTURES));
        }

        [Fact]
        public void AFolderInTheInboxIsClearedAndAFileThereIsDropped()
        {
            CoffeeStorage primary;
            CoffeeFileSystem fs = WithStorages(out primary);
            CoffeeFile inbox = Folder(null, 60);
            fs.Add(inbox);
            // The folder set as InBox is the one whose children Delete handles as below.
            fs.InBox = inbox;
            CoffeeFile folder = Folder(inbox, 61);
            fs.Add(folder);
            fs.Add(File(folder, 62));
            CoffeeFile file = File(inbox, 63);
            fs.Add(file);

            // A folder in the inbox is emptied but stays, both in lookup and under the inbox. A
            // file there is removed completely.
            fs.Delete(folder);
            Assert.Same(folder, fs.Get(61));
            Assert.Same(folder, inbox.Find(61));
            Assert.Empty(folder.Children);

            fs.Delete(file);
            Assert.Null(fs.Get(63));
            Assert.Null(inbox.Find(63));
        }

        [Fact]
        public void ACanceledTokenStopsADownloadAndRemovesThePartialFile()
        {
            using (PhoneLink link = new PhoneLink())
            {
                // 48 MiB of zeros on the device side. The first progress report cancels the token,
                // so the download is stopped before it completes.
                System.IO.File.WriteAllBytes(Path.Combine(link.Folder, "huge.bin"), new byte[48 * 1024 * 1024]);
                Assert.True(link.Open());
                List<CoffeeFile> root = link.Browse(link.Root);
                string path = Path.Combine(link.Local, "huge.bin");
                CancellationTokenSource cts = new CancellationTokenSource();
                Progress progress = new Progress();
                progress.OnReport = p => cts.Cancel();

                // The task result is read synchronously. A cancelled download answers false, and
                // the check below expects no partial file at path.
                Assert.False(link.Device.SaveFileAsync(PhoneLink.Named(root, "huge.bin"), path, progress, cts.Token).Result);
                Assert.False(System.IO.File.Exists(path));
                // A full refresh still lists entries after the cancel, so the link keeps
                // answering.
                Assert.NotEmpty(link.Browse(link.Root, CoffeeDevice.NavigatePolicy.FULL_REFRESH));
            }
        }

        [Fact]
        public void AnUploadWithAMissingFileAnswersFalseAndStoresTheOthers()
        {
            using (PhoneLink link = new PhoneLink())
            {
                // Only kept.txt exists locally, so missing.txt fails.
                System.IO.File.WriteAllText(Path.Combine(link.Local, "kept.txt"), "kept");
                Assert.True(link.Open());
                link.Categories();
                List<PhysicalFile> files = new List<PhysicalFile>
                {
                    new PhysicalFile { Path = Path.Combine(link.Local, "missing.txt") },
                    new PhysicalFile { Path = Path.Combine(link.Local, "kept.txt") },
                };

                // One missing file makes the whole call answer false, yet kept.txt still arrives
                // in the device's Inbox folder.
                Assert.False(link.Device.SendFilesAsync(link.Device.InBox, files, new Progress(), CancellationToken.None).Result);
                Assert.Equal("kept", System.IO.File.ReadAllText(Path.Combine(link.Folder, "Inbox", "kept.txt")));
            }
        }

        /// <summary>
        /// Lets the command and the first data header out, refuses the payload after it, then lets
        /// everything out again.
        /// </summary>
        class PayloadRefusingLink : IMtpCommunication
        {
            /// <summary>
            /// Counts every Send; only the third call returns false.
            /// </summary>
            public int Sends;
            public void OnResponseReceived(MtpResponse o) { }
            public void OnDataReceived(DataProgress progress) { }
            public void OnEventReceived(MtpEvent o) { }
            public bool Send(byte[] bs, int offset, int length)
            {
                return ++Sends != 3;
            }
        }

        [Fact]
        public void AFileBlockThatFailsToGoOutFailsTheUploadAfterItsEndIsSent()
        {
            PayloadRefusingLink link = new PayloadRefusingLink();
            MtpTransaction transaction = new MtpTransaction(link);
            MtpOperation o = new MtpOperation();
            o.Code = (ushort)MtpOperationCode.SENDOBJECT;

            // A 10-byte SENDOBJECT runs command, data header, refused payload, then one more send,
            // the end named in the test. The call answers false after all four.
            Assert.False(transaction.Request(o, null, new MtpDataReaderWrapper(new byte[10]), CancellationToken.None));
            Assert.Equal(4, link.Sends);
        }
    }
}
