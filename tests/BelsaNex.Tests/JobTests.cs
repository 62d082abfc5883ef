using BelsaNex.Common;
using BelsaNex.Interface;
using BelsaNex.Mtp;
using BelsaNex.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BelsaNex.Tests
{
    /// <summary>
    /// One test per job of the library, through CoffeeDevice against the stand-in phone.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void OpenListsTheStorages()
        {
            using (PhoneLink link = new PhoneLink())
            {
                // The stub answers with two storage IDs, memory and the virtual category storage,
                // so getting a single physical storage shows that the virtual one is kept apart.
                Assert.True(link.Open());
                Assert.Single(link.Device.GetPhysicalStorages());
            }
        }

        [Fact]
        public void OpenAnswersFalseForAPortThatRefusesOrIsNoNumber()
        {
            // Binding to port 0 lets the system choose a free port, and stopping the listener at
            // once leaves a port that refuses connections.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();

            Assert.False(new CoffeeDevice().OpenAsync("127.0.0.1", port, 1, false, null, null, "refused").Result);
            // A port string that is not a number fails the same way: a false result, not an
            // exception.
            Assert.False(new CoffeeDevice().OpenAsync("127.0.0.1", "http", 1, false, null, null, "refused").Result);
        }

        [Fact]
        public void TheStorageIsThePhoneMemoryWithItsFigures()
        {
            using (PhoneLink link = new PhoneLink())
            {
                Assert.True(link.Open());
                CoffeeStorage storage = link.Device.GetPhysicalStorages()[0];
                // The drive is chosen the way the stub's StorageInfo chooses it: the ready drive
                // with the longest root that is a prefix of the phone folder, so a nested mount
                // point wins over the system root.
                DriveInfo drive = DriveInfo.GetDrives().Where(d => d.IsReady && Path.GetFullPath(link.Folder).StartsWith(d.RootDirectory.FullName))
                    .OrderByDescending(d => d.RootDirectory.FullName.Length).First();

                Assert.Equal("Phone memory", storage.Name);
                Assert.True(storage.Primary);
                // Total is compared with the drive's formatted size, while free space is only
                // checked through the Free/Total form of SpaceInfo.
                Assert.Equal(FileTool.FormatFileSize((ulong)drive.TotalSize), storage.Total);
                Assert.Equal(storage.Free + "/" + storage.Total, storage.SpaceInfo);
                Assert.Equal(CoffeeFileSystem.ROOT_HANDLE, storage.Root.Handle);
            }
        }

        [Fact]
        public void CategoriesCountTheirFilesThenNullAndTheInboxIsSet()
        {
            using (PhoneLink link = new PhoneLink())
            {
                Assert.True(link.Open());
                List<CoffeeFile> got = link.Categories();

                // Categories ends with a null entry, so the counts come from every item but the
                // last; six categories plus that null make the 7 seen in the encrypted test.
                Assert.Null(got.Last());
                Dictionary<uint, int> counts = got.Take(got.Count - 1).ToDictionary(f => f.Handle, f => f.BasicProperties.ChildNum);
                // Counts include files in subfolders: DOCUMENT is 2 because note.txt and
                // Sub/inner.txt both get a text MIME type in the stub's CategoryOf.
                Assert.Equal(new Dictionary<uint, int>
                {
                    { (uint)CoffeeFileCategory.PITCTURE, 1 }, { (uint)CoffeeFileCategory.AUDIO, 1 }, { (uint)CoffeeFileCategory.VIDEO, 1 },
                    { (uint)CoffeeFileCategory.DOCUMENT, 2 }, { (uint)CoffeeFileCategory.COMPRESS, 1 }, { (uint)CoffeeFileCategory.APP, 1 },
                }, counts);
                Assert.Equal("Inbox", link.Device.InBox.BasicProperties.Name);
                Assert.True(link.Device.InBox.BasicProperties.IsFolder);
            }
        }

        [Fact]
        public void BrowseGivesTheChildrenAndCachesThumbnails()
        {
            using (PhoneLink link = new PhoneLink())
            {
                Assert.True(link.Open());
                List<CoffeeFile> root = link.Browse(link.Root);

                // The names are sorted again here, so only the set of names matters; Inbox is
                // there because the stub creates it when it starts.
                Assert.Equal(new[] { "Inbox", "Sub", "app.apk", "clip.mp4", "data.zip", "note.txt", "pic.png", "song.mp3" },
                    root.Select(f => f.BasicProperties.Name).OrderBy(n => n, StringComparer.Ordinal));
                CoffeeFile note = PhoneLink.Named(root, "note.txt");
                // 6 bytes is the length of the text "a note", which the selection download reads
                // back later.
                Assert.Equal(6UL, note.BasicProperties.Size);
                Assert.False(note.BasicProperties.IsFolder);
                // DateCreated carries the phone file's last write time, formatted as yyyy/MM/dd
                // HH:mm:ss.
                Assert.Equal(File.GetLastWriteTime(Path.Combine(link.Folder, "note.txt")).ToString("yyyy/MM/dd HH:mm:ss"), note.BasicProperties.DateCreated);
                Assert.True(PhoneLink.Named(root, "Sub").BasicProperties.IsFolder);
                // Asked by handle, the device returns the very instance it listed, not a new one.
                Assert.Same(note, link.Device.Get(note.Handle));

                CoffeeFile pic = PhoneLink.Named(root, "pic.png");
                // The stub sends an image's whole file as its thumbnail, so both the thumbnail and
                // the cached file equal the PNG bytes; the cache file name starts with the handle
                // and an underscore.
                Assert.Equal(PhoneLink.Png, pic.BasicProperties.Thumbnail);
                string cached = Directory.GetFiles(Path.Combine(link.CacheFolder, "Thumbnail"), pic.Handle + "_*").Single();
                Assert.Equal(PhoneLink.Png, File.ReadAllBytes(cached));

                List<CoffeeFile> sub = link.Browse(PhoneLink.Named(root, "Sub"), CoffeeDevice.NavigatePolicy.FULL_REFRESH);
                Assert.Equal("inner.txt", sub.Single().BasicProperties.Name);
            }
        }

        [Fact]
        public void AFileGivenAsFolderAnswersFalse()
        {
            using (PhoneLink link = new PhoneLink())
            {
                Assert.True(link.Open());
                CoffeeFile note = PhoneLink.Named(link.Browse(link.Root), "note.txt");
                List<CoffeeFile> got = new List<CoffeeFile>();

                // The stub finds no folder at the file's path and answers invalid handle, so the
                // device returns false and calls the callback once, with null.
                Assert.False(link.Device.NavigateFolderAsync(note, (f, t) => got.Add(f), CoffeeDevice.NavigatePolicy.NONE, CancellationToken.None).Result);
                Assert.Equal(new CoffeeFile[] { null }, got);
            }
        }

        [Fact]
        public void DownloadWritesTheBytesAndReportsProgress()
        {
            using (PhoneLink link = new PhoneLink())
            {
                // 200000 bytes cycling through 0 to 255; the stub sends 64 KiB chunks, three full
                // ones of 65536 bytes and a last one of 3392, so there is more than one progress
                // report.
                byte[] bytes = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(Path.Combine(link.Folder, "big.bin"), bytes);
                Assert.True(link.Open());
                List<CoffeeFile> root = link.Browse(link.Root);
                CoffeeFile big = PhoneLink.Named(root, "big.bin");
                string path = link.Device.GetCachePath(big);
                Progress progress = new Progress();
                // A folder is no file to save, and an older, longer copy on disk is replaced.
                Assert.False(link.Device.SaveFileAsync(PhoneLink.Named(root, "Sub"), path, progress, CancellationToken.None).Result);
                // A 300000-byte file already at the target must end up exactly 200000 bytes long,
                // so the save has to truncate it, not just write over its start.
                File.WriteAllBytes(path, new byte[300000]);

                Assert.True(link.Device.SaveFileAsync(big, path, progress, CancellationToken.None).Result);
                // Backslashes are turned into the platform separator before the prefix check, so
                // the path is compared the same way on every platform.
                Assert.StartsWith(Path.Combine(link.CacheFolder, "FileCache"), path.Replace('\\', Path.DirectorySeparatorChar));
                Assert.Equal(bytes, File.ReadAllBytes(path));
                Assert.True(progress.Reports.Count > 1);
                // The last report holds the name, with bytes done and total both at 200000, and
                // false in its fourth item, which the cancelled download below expects to be true.
                Assert.Equal(Tuple.Create("big.bin", 200000UL, 200000UL, false), progress.Reports.Last());
            }
        }

        [Fact]
        public void DownloadASelectionWithAFolderTree()
        {
            using (PhoneLink link = new PhoneLink())
            {
                Assert.True(link.Open());
                List<CoffeeFile> root = link.Browse(link.Root);
                CoffeeFile sub = PhoneLink.Named(root, "Sub");
                // Sub is browsed first, so its child inner.txt is known to the device when the
                // tree is saved.
                link.Browse(sub);

                Assert.True(link.Device.SaveFilesAsync(new List<CoffeeFile> { PhoneLink.Named(root, "note.txt"), sub }, link.Local, new Progress(), CancellationToken.None).Result);
                Assert.Equal("a note", File.ReadAllText(Path.Combine(link.Local, "note.txt")));
                Assert.Equal("inner text", File.ReadAllText(Path.Combine(link.Local, "Sub", "inner.txt")));
            }
        }

        [Fact]
        public void ANameThatWouldLeaveTheFolderIsSkipped()
        {
            using (PhoneLink link = new PhoneLink())
            {
                Assert.True(link.Open());
                List<CoffeeFile> root = link.Browse(link.Root);
                CoffeeFile note = PhoneLink.Named(root, "note.txt");
                // The name starts with .. and a backslash to point above the target folder, and
                // nothing may be written as escaped.txt into Local.
                note.BasicProperties.Name = "..\\escaped.txt";
                string target = Path.Combine(link.Local, "in");
                Directory.CreateDirectory(target);

                // The call as a whole answers false because of the skipped file, yet clip.mp4 is
                // still saved, so one bad name does not stop the rest of the selection.
                Assert.False(link.Device.SaveFilesAsync(new List<CoffeeFile> { note, PhoneLink.Named(root, "clip.mp4") }, target, new Progress(), CancellationToken.None).Result);
                Assert.False(File.Exists(Path.Combine(link.Local, "escaped.txt")));
                Assert.True(File.Exists(Path.Combine(target, "clip.mp4")));
            }
        }

        [Fact]
        public void UploadStoresFilesAndFoldersAndLowersFreeSpace()
        {
            using (PhoneLink link = new PhoneLink())
            {
                File.WriteAllText(Path.Combine(link.Local, "up.txt"), "uploaded");
                Directory.CreateDirectory(Path.Combine(link.Local, "Album"));
                File.WriteAllBytes(Path.Combine(link.Local, "Album", "a.png"), PhoneLink.Png);
                Assert.True(link.Open());
                // Categories is called so that the device's InBox, the upload target, is set, as
                // the category test shows.
                link.Categories();
                ulong before = FreeBytes(link.Device.GetPhysicalStorages()[0]);
                List<PhysicalFile> files = new List<PhysicalFile>
                {
                    new PhysicalFile { Path = Path.Combine(link.Local, "up.txt") },
                    new PhysicalFile { Path = Path.Combine(link.Local, "Album"), IsFolder = true },
                };

                Assert.True(link.Device.SendFilesAsync(link.Device.InBox, files, new Progress(), CancellationToken.None).Result);
                Assert.Equal("uploaded", File.ReadAllText(Path.Combine(link.Folder, "Inbox", "up.txt")));
                Assert.True(Directory.Exists(Path.Combine(link.Folder, "Inbox", "Album")));
                // The stub stores every received object in the inbox, whatever parent is asked
                // for, so a.png lands beside Album and not inside it.
                Assert.Equal(PhoneLink.Png, File.ReadAllBytes(Path.Combine(link.Folder, "Inbox", "a.png")));
                foreach (string name in new[] { "up.txt", "Album", "a.png" })
                {
                    // Each uploaded name, the folder included, is among InBox's children, and the
                    // device can find it by its handle.
                    Assert.NotNull(link.Device.Get(PhoneLink.Named(link.Device.InBox.Children, name).Handle));
                }
                // Free space drops by the file sizes alone: 8 bytes for "uploaded" plus the PNG,
                // and nothing for the folder. It is read from the device's stored storage info,
                // not from the disk.
                Assert.Equal(before - 8 - (ulong)PhoneLink.Png.Length, FreeBytes(link.Device.GetPhysicalStorages()[0]));
            }
        }

        internal static ulong FreeBytes(CoffeeStorage storage)
        {
            // Reads the private field mStorageInfo by reflection, so renaming that field or
            // changing its type breaks this helper at run time.
            FieldInfo info = typeof(CoffeeStorage).GetField("mStorageInfo", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((MtpStorageInfo)info.GetValue(storage)).FreeSpaceInBytes;
        }

        [Fact]
        public void DeleteRemovesFromThePhoneTheCacheAndTheThumbnail()
        {
            using (PhoneLink link = new PhoneLink())
            {
                Assert.True(link.Open());
                List<CoffeeFile> root = link.Browse(link.Root);
                CoffeeFile pic = PhoneLink.Named(root, "pic.png");
                string thumbs = Path.Combine(link.CacheFolder, "Thumbnail");
                // Browsing the root has already cached pic.png's thumbnail, under a name that
                // starts with its handle.
                Assert.NotEmpty(Directory.GetFiles(thumbs, pic.Handle + "_*"));

                Assert.True(link.Device.DeleteFileAsync(pic, CancellationToken.None).Result);
                Assert.False(File.Exists(Path.Combine(link.Folder, "pic.png")));
                Assert.Null(link.Device.Get(pic.Handle));
                // Deleting a file also deletes its cached thumbnails.
                Assert.Empty(Directory.GetFiles(thumbs, pic.Handle + "_*"));

                List<CoffeeFile> two = new List<CoffeeFile> { PhoneLink.Named(root, "note.txt"), PhoneLink.Named(root, "data.zip") };
                Assert.True(link.Device.DeleteFilesAsync(two, CancellationToken.None).Result);
                Assert.False(File.Exists(Path.Combine(link.Folder, "note.txt")));
                Assert.False(File.Exists(Path.Combine(link.Folder, "data.zip")));
                Assert.All(two, f => Assert.Null(link.Device.Get(f.Handle)));

                // The phone no longer knows them, so a second delete fails.
                Assert.False(link.Device.DeleteFilesAsync(two, CancellationToken.None).Result);
            }
        }

        [Fact]
        public void CancelStopsADownloadAndRemovesThePartialFile()
        {
            using (PhoneLink link = new PhoneLink())
            {
                // 48 MiB is 768 chunks of 64 KiB, enough that the cancel sent on the first
                // progress report reaches the stub before the file is all sent.
                File.WriteAllBytes(Path.Combine(link.Folder, "huge.bin"), new byte[48 * 1024 * 1024]);
                Assert.True(link.Open());
                List<CoffeeFile> root = link.Browse(link.Root);
                string path = Path.Combine(link.Local, "huge.bin");
                Progress progress = new Progress();
                int once = 0;
                progress.OnReport = p =>
                {
                    // Interlocked.Exchange lets only the first report send the cancel, on whatever
                    // thread it arrives; later reports do nothing.
                    if (Interlocked.Exchange(ref once, 1) == 0)
                    {
                        link.Device.CancelTransactionAsync().Wait();
                    }
                };

                Assert.False(link.Device.SaveFileAsync(PhoneLink.Named(root, "huge.bin"), path, progress, CancellationToken.None).Result);
                // WaitCurrentOperationDone confirms that the cancelled transfer has ended before
                // the file and the reports are checked.
                Assert.True(link.Device.WaitCurrentOperationDone());
                Assert.True(progress.Reports.Last().Item4);
                // The partial file is gone, and a new download to the same path afterwards shows
                // that the link still works.
                Assert.False(File.Exists(path));
                Assert.True(link.Device.SaveFileAsync(PhoneLink.Named(root, "note.txt"), path, new Progress(), CancellationToken.None).Result);
                Assert.Equal("a note", File.ReadAllText(path));
            }
        }

        class Changes : ICoffeeFileChanged
        {
            /// <summary>
            /// Added is shared with the polling loop in the test below, and both sides use it under
            /// the same lock; OnFileDeleted is only called from the test thread, and Deleted is
            /// read on that thread too.
            /// </summary>
            public readonly List<CoffeeFile> Added = new List<CoffeeFile>();
            public readonly List<CoffeeFile> Deleted = new List<CoffeeFile>();

            public void OnFileAdded(CoffeeFile file)
            {
                lock (Added)
                {
                    Added.Add(file);
                }
            }

            public void OnFileDeleted(CoffeeFile file)
            {
                Deleted.Add(file);
            }
        }

        [Fact]
        public void AFileThatAppearsOnThePhoneIsReported()
        {
            using (PhoneLink link = new PhoneLink())
            {
                Changes changes = new Changes();
                // The listener is registered before Open, so it is in place when the link starts.
                link.Device.Register(changes);
                Assert.True(link.Open());
                link.Categories();
                CoffeeFile note = PhoneLink.Named(link.Browse(link.Root), "note.txt");

                // A file written straight into the phone folder is found by the stub's 300 ms scan
                // and announced with an object-added event; "copied in" is 9 bytes, which matches
                // the size checked below.
                File.WriteAllText(Path.Combine(link.Folder, "copied.txt"), "copied in");
                PhoneLink.WaitFor(() => { lock (changes.Added) { return changes.Added.Count > 0; } });
                CoffeeFile added = changes.Added.Single();
                Assert.Equal("copied.txt", added.BasicProperties.Name);
                Assert.Equal(9UL, added.BasicProperties.Size);
                Assert.Same(added, link.Device.Get(added.Handle));

                // OnFileDeleted is called directly with a handle, and the listener receives the
                // same instance the device listed.
                link.Device.OnFileDeleted(note.Handle);
                Assert.Same(note, changes.Deleted.Single());
            }
        }

        [Fact]
        public void ALostLinkIsReportedAndCloseAllowsANewOpen()
        {
            using (PhoneLink link = new PhoneLink())
            {
                Assert.True(link.Open());
                // Close answers true, and a second Open on the same device succeeds and can
                // browse.
                Assert.True(link.Device.Close());
                Assert.True(link.Open());
                Assert.NotEmpty(link.Browse(link.Root));

                TaskCompletionSource<ConnectionState> state = new TaskCompletionSource<ConnectionState>();
                int unregistered = 0;
                EventHandler<ConnectionEventArgs> removed = (s, e) => Interlocked.Increment(ref unregistered);
                link.Device.Register(removed);
                // A handler that is registered and then unregistered must never run, which the
                // count staying at 0 checks.
                link.Device.UnRegister(removed);
                link.Device.Register((s, e) => state.TrySetResult(e.State));
                // Stopping the server closes the client socket, and the device must report
                // DISCONNECTED within 10 seconds.
                link.Server.Stop();

                Assert.True(state.Task.Wait(10000));
                Assert.Equal(ConnectionState.DISCONNECTED, state.Task.Result);
                Assert.Equal(0, unregistered);
            }
        }

        [Fact]
        public void AnEncryptedLinkGivesTheSameResults()
        {
            // PhoneLink(true) sets up the encrypted link, over which the same jobs must give the
            // same results as on the plain one.
            using (PhoneLink link = new PhoneLink(true))
            {
                File.WriteAllText(Path.Combine(link.Local, "up.txt"), "sent encrypted");
                Assert.True(link.Open());
                Assert.Equal(7, link.Categories().Count);
                List<CoffeeFile> root = link.Browse(link.Root);
                Assert.Equal(PhoneLink.Png, PhoneLink.Named(root, "pic.png").BasicProperties.Thumbnail);

                string path = Path.Combine(link.Local, "song.mp3");
                Assert.True(link.Device.SaveFileAsync(PhoneLink.Named(root, "song.mp3"), path, new Progress(), CancellationToken.None).Result);
                // song.mp3 on the phone holds 3000 zero bytes.
                Assert.Equal(new byte[3000], File.ReadAllBytes(path));

                List<PhysicalFile> files = new List<PhysicalFile> { new PhysicalFile { Path = Path.Combine(link.Local, "up.txt") } };
                Assert.True(link.Device.SendFilesAsync(link.Device.InBox, files, new Progress(), CancellationToken.None).Result);
                Assert.Equal("sent encrypted", File.ReadAllText(Path.Combine(link.Folder, "Inbox", "up.txt")));

                // The uploaded file is found among InBox's children, so the delete can reach it
                // without a new browse.
                Assert.True(link.Device.DeleteFileAsync(PhoneLink.Named(link.Device.InBox.Children, "up.txt"), CancellationToken.None).Result);
                Assert.False(File.Exists(Path.Combine(link.Folder, "Inbox", "up.txt")));
            }
        }

        [Fact]
        public void LogLinesLandInTheLogFile()
        {
            // The logger writes to a fixed file under the local application data folder, and the
            // test reads that file after closing the logger.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MateTrans", "Log", "fileshare.log");
            // A fresh GUID marks this run's lines, so lines from earlier runs in the same file are
            // ignored.
            string mark = Guid.NewGuid().ToString("N");
            // Earlier tests have opened the log already; a host calls Init once, on a closed log.
            Logger.Instance.Dispose();
            Logger.Instance.Init();
            Logger.Instance.Debug("Test:Log", mark);
            Logger.Instance.Info("Test:Log", mark);
            Logger.Instance.Warn("Test:Log", mark);
            Logger.Instance.Error("Test:Log", mark);
            Logger.Instance.Dispose();

            string[] lines;
            // FileShare.ReadWrite lets the file be read even if another handle still has it open
            // for writing.
            using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                lines = reader.ReadToEnd().Split('\n').Where(l => l.Contains(mark)).ToArray();
            }
            // The level is the third space-separated field of a line, with its trailing ] removed,
            // and the four calls must appear in order, one line each.
            Assert.Equal(new[] { "DEBUG", "INFO", "WARN", "ERROR" }, lines.Select(l => l.Split(' ')[2].TrimEnd(']')));
            Assert.All(lines, l => Assert.Contains("Test:Log : " + mark, l));
        }

        [Fact]
        public void HelpersDoWhatTheirSummariesSay()
        {
            ManualResetEventSlim gate = new ManualResetEventSlim(false);
            CancellationTokenSource cts = new CancellationTokenSource();
            // The task blocks on the gate until Set, so the Completed handler is assigned before
            // the task can finish.
            AsyncOperation<bool> op = new AsyncOperation<bool>(Task.Run(() => gate.Wait()), cts);
            TaskCompletionSource<AsyncStatus> status = new TaskCompletionSource<AsyncStatus>();
            op.Completed = s => status.TrySetResult(s);
            gate.Set();
            Assert.True(op.Wait());
            Assert.True(status.Task.Wait(5000));
            Assert.Equal(AsyncStatus.Completed, status.Task.Result);

            CancellationTokenSource cts2 = new CancellationTokenSource();
            AsyncOperation<bool> canceled = new AsyncOperation<bool>(Task.Delay(200), cts2);
            TaskCompletionSource<AsyncStatus> status2 = new TaskCompletionSource<AsyncStatus>();
            canceled.Completed = s => status2.TrySetResult(s);
            // Cancel cancels the source's token, and the operation ends as Canceled with Wait
            // answering false, even though the delay itself would have finished normally.
            canceled.Cancel();
            Assert.True(canceled.Token().IsCancellationRequested);
            Assert.False(canceled.Wait());
            Assert.True(status2.Task.Wait(5000));
            Assert.Equal(AsyncStatus.Canceled, status2.Task.Result);

            // A handler assigned after the task has ended still gets the outcome.
            AsyncOperation<bool> ended = new AsyncOperation<bool>(Task.FromResult(true), new CancellationTokenSource());
            // Task.FromResult is complete from the start, and the sleep adds more time before any
            // handler is assigned.
            Thread.Sleep(200);
            TaskCompletionSource<AsyncStatus> status3 = new TaskCompletionSource<AsyncStatus>();
            ended.Completed = s => status3.TrySetResult(s);
            Assert.True(status3.Task.Wait(5000));
            Assert.Equal(AsyncStatus.Completed, status3.Task.Result);

            CriticalSection section = new CriticalSection();
            // The section is not reentrant: a second Enter on the same thread fails until Exit.
            Assert.True(section.Enter());
            Assert.False(section.Enter());
            section.Exit();
            Assert.True(section.Enter());

            SimpleMonitor monitor = new SimpleMonitor();
            // Enter(0) does not wait, and a cancelled token makes even an unbounded Enter(-1)
            // return false at once.
            Assert.True(monitor.Enter(0));
            Assert.False(monitor.Enter(0));
            Assert.False(monitor.Enter(-1, new CancellationToken(true)));
            monitor.Exit();
            // Wait(0) answers true while the monitor is open, without taking it, since the Enter
            // right after it still succeeds.
            Assert.True(monitor.Wait(0));
            Assert.True(monitor.Enter(CancellationToken.None));

            // Threads waiting at the gate, closed by the Enter above: each Exit lets one through.
            for (int round = 0; round < 25; round++)
            {
                int entered = 0;
                // LongRunning gives each of the four waiters its own thread, so all of them can
                // block on the monitor at once, each for up to 5 seconds.
                Task[] waiters = Enumerable.Range(0, 4).Select(i => Task.Factory.StartNew(() =>
                {
                    if (monitor.Enter(5000))
                        Interlocked.Increment(ref entered);
                }, TaskCreationOptions.LongRunning)).ToArray();
                // The pause lets the waiters reach Enter before the first Exit.
                Thread.Sleep(30);
                for (int passed = 1; passed <= waiters.Length; passed++)
                {
                    monitor.Exit();
                    // After each Exit, the test waits until one more waiter is in, then pauses and
                    // checks that no second one got through.
                    Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref entered) >= passed, 5000));
                    Thread.Sleep(30);
                    Assert.Equal(passed, entered);
                }
                // The fourth waiter never exits, so the monitor is closed again when the next
                // round starts; the 25 rounds repeat the check to catch races.
                Task.WaitAll(waiters);
            }
        }
    }
}
