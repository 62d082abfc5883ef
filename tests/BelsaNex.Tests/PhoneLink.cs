/*
 * Builds a temporary phone folder of sample files, starts a PhoneServer over it in-process and
 * connects a CoffeeDevice to it, so each test talks to the library over real loopback TCP.
 * Construct a PhoneLink, call Open, then use Root, Categories or Browse; Dispose closes the
 * device, stops the server and deletes the folders. The navigation helpers block on each task,
 * assert that it returned true and collect the reported files into a list. Progress records each
 * transfer report under a lock and then passes it to an optional callback.
 */
using BelsaNex.Common;
using BelsaNex.Storage;
using Phone;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The crypto keys and the logger are static in the library, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelsaNex.Tests
{
    /// <summary>
    /// A CoffeeDevice linked to the stand-in phone, started in-process on a free loopback port over
    /// a temporary folder that holds one file of each category and a subfolder.
    /// </summary>
    sealed class PhoneLink : IDisposable
    {
        /// <summary>
        /// Both keys are 32 bytes: EncryptKey holds 0 to 31 and DecryptKey holds 100 to 131. Open
        /// passes them to the device even when encryption is off.
        /// </summary>
        public static readonly byte[] EncryptKey = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        public static readonly byte[] DecryptKey = Enumerable.Range(100, 32).Select(i => (byte)i).ToArray();
        /// <summary>
        /// The eight-byte PNG signature followed by three payload bytes, 11 bytes in all.
        /// </summary>
        public static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };

        /// <summary>
        /// Each link gets fresh GUID-named folders and a fresh Mac, so leftovers from one test
        /// cannot reach another. Mac also names the per-device cache folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
        public readonly string Local = Path.Combine(Path.GetTempPath(), "pc-" + Guid.NewGuid().ToString("N"));
        public readonly string Mac = "test-" + Guid.NewGuid().ToString("N");
        public readonly PhoneServer Server;
        public readonly CoffeeDevice Device = new CoffeeDevice();
        private readonly bool mEncrypt;

        public PhoneLink(bool bEncrypt = false)
        {
            mEncrypt = bEncrypt;
            Directory.CreateDirectory(Path.Combine(Folder, "Sub"));
            Directory.CreateDirectory(Local);
            File.WriteAllText(Path.Combine(Folder, "note.txt"), "a note");
            File.WriteAllText(Path.Combine(Folder, "Sub", "inner.txt"), "inner text");
            File.WriteAllBytes(Path.Combine(Folder, "pic.png"), Png);
            File.WriteAllBytes(Path.Combine(Folder, "song.mp3"), new byte[3000]);
            File.WriteAllBytes(Path.Combine(Folder, "clip.mp4"), new byte[10]);
            File.WriteAllBytes(Path.Combine(Folder, "data.zip"), new byte[20]);
            File.WriteAllBytes(Path.Combine(Folder, "app.apk"), new byte[30]);
            // The keys go to the server only when encrypting. The device gets the same pair in the
            // same order in Open.
            Server = new PhoneServer(Folder, bEncrypt ? EncryptKey : null, bEncrypt ? DecryptKey : null);
            Server.Start(0);
        }

        public bool Open()
        {
            // Blocks on the task. Through .Result, a failure surfaces wrapped in an
            // AggregateException.
            return Device.OpenAsync("127.0.0.1", Server.Port.ToString(), 1, mEncrypt, EncryptKey, DecryptKey, Mac).Result;
        }

        public CoffeeFile Root
        {
            // Expects the device to report at least one physical storage and uses the root of the
            // first.
            get { return Device.GetPhysicalStorages()[0].Root; }
        }

        public string CacheFolder
        {
            // Dispose deletes this folder's parent, the Mac folder, together with the cache.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MateTrans", Mac, "Cache"); }
        }

        public List<CoffeeFile> Categories()
        {
            List<CoffeeFile> got = new List<CoffeeFile>();
            Assert.True(Device.NavigateCategoriesAsync((f, t) => got.Add(f)).Result);
            return got;
        }

        public List<CoffeeFile> Browse(CoffeeFile folder, CoffeeDevice.NavigatePolicy policy = CoffeeDevice.NavigatePolicy.NONE)
        {
            List<CoffeeFile> got = new List<CoffeeFile>();
            // Null files passed to the callback are skipped, so the list holds only real entries.
            Assert.True(Device.NavigateFolderAsync(folder, (f, t) => { if (f != null) got.Add(f); }, policy, CancellationToken.None).Result);
            return got;
        }

        public static CoffeeFile Named(IEnumerable<CoffeeFile> files, string name)
        {
            // Single throws when no file or more than one file has the name.
            return files.Single(f => f.BasicProperties.Name == name);
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds. The final assert checks once
            // more, so a condition that turns true on the last wait still passes.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            Device.Close();
            Server.Stop();
            foreach (string dir in new[] { Folder, Local, Path.GetDirectoryName(CacheFolder) })
            {
                try
                {
                    // Deletion is recursive. DirectoryNotFoundException is an IOException, so a
                    // cache folder that was never created is ignored along with locked files.
                    Directory.Delete(dir, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Keeps what each progress report said when it came.
    /// </summary>
    class Progress : IFileTransfer
    {
        /// <summary>
        /// Each entry holds the file name (null when the record has no file), bytes transferred,
        /// total count and the cancelled flag.
        /// </summary>
        public readonly List<Tuple<string, ulong, ulong, bool>> Reports = new List<Tuple<string, ulong, ulong, bool>>();
        public Action<DataProgress> OnReport;

        public void OnFileTransfered(TransferRecord record, DataProgress progress)
        {
            lock (Reports)
            {
                Reports.Add(Tuple.Create(record.File == null ? null : record.File.BasicProperties.Name, progress.Transfered, progress.Count, progress.Cancled));
            }
            if (OnReport != null)
            {
                // Runs outside the lock, so a slow callback does not hold up other reports.
                OnReport(progress);
            }
        }
    }
}
