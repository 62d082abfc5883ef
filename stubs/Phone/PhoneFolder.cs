// Stand-in for the phone app (not the app itself): the phone's memory is a real folder, each path
// gets a handle of its own when first seen, and a file's category comes from its MIME type.
using BelsaNex.Common;
using BelsaNex.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Phone
{
    class PhoneFolder
    {
        public const uint ROOT = CoffeeFileSystem.ROOT_HANDLE;
        public static readonly uint[] CATEGORIES =
        {
            (uint)CoffeeFileCategory.PITCTURE, (uint)CoffeeFileCategory.AUDIO, (uint)CoffeeFileCategory.VIDEO,
            (uint)CoffeeFileCategory.DOCUMENT, (uint)CoffeeFileCategory.COMPRESS, (uint)CoffeeFileCategory.APP
        };

        private readonly Dictionary<uint, string> mPaths = new Dictionary<uint, string>();
        private readonly Dictionary<string, uint> mHandles = new Dictionary<string, uint>();
        private uint mNext = 1;

        public string Root { get; private set; }
        public string Inbox { get; private set; }

        public PhoneFolder(string root)
        {
            Root = Path.GetFullPath(root);
            Inbox = Path.Combine(Root, "Inbox");
            Directory.CreateDirectory(Inbox);
        }

        public uint HandleOf(string path)
        {
            lock (this)
            {
                uint h;
                if (!mHandles.TryGetValue(path, out h))
                {
                    h = mNext++;
                    mHandles[path] = h;
                    mPaths[h] = path;
                }
                return h;
            }
        }

        /// <summary>
        /// The path of a handle whose file or folder still exists, else null.
        /// </summary>
        public string PathOf(uint handle)
        {
            lock (this)
            {
                string path;
                if (mPaths.TryGetValue(handle, out path) && (File.Exists(path) || Directory.Exists(path)))
                {
                    return path;
                }
                return null;
            }
        }

        public void Forget(string path)
        {
            lock (this)
            {
                foreach (string p in mHandles.Keys.Where(k => k == path || k.StartsWith(path + Path.DirectorySeparatorChar)).ToList())
                {
                    mPaths.Remove(mHandles[p]);
                    mHandles.Remove(p);
                }
            }
        }

        /// <summary>
        /// Gives every file and folder a handle; returns the files that had none.
        /// </summary>
        public List<string> Scan()
        {
            List<string> added = new List<string>();
            lock (this)
            {
                foreach (string p in Directory.EnumerateFileSystemEntries(Root, "*", SearchOption.AllDirectories))
                {
                    if (!mHandles.ContainsKey(p) && File.Exists(p))
                    {
                        added.Add(p);
                    }
                    HandleOf(p);
                }
            }
            return added;
        }

        public uint ParentOf(string path)
        {
            string dir = Path.GetDirectoryName(path);
            return dir == Root ? ROOT : HandleOf(dir);
        }

        /// <summary>
        /// The children of a folder, a category's files, or the categories and the inbox under the
        /// virtual root; null for a handle that is not known.
        /// </summary>
        public List<uint> Children(bool bVirtual, uint parent)
        {
            if (CATEGORIES.Contains(parent))
            {
                return Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories)
                    .Where(f => CategoryOf(f) == parent).OrderBy(f => f, StringComparer.Ordinal).Select(HandleOf).ToList();
            }
            if (parent == ROOT && bVirtual)
            {
                return CATEGORIES.Concat(new[] { HandleOf(Inbox) }).ToList();
            }
            string dir = parent == ROOT ? Root : PathOf(parent);
            if (dir == null || !Directory.Exists(dir))
            {
                return null;
            }
            return Directory.EnumerateFileSystemEntries(dir).OrderBy(f => f, StringComparer.Ordinal).Select(HandleOf).ToList();
        }

        public static uint CategoryOf(string path)
        {
            if (Directory.Exists(path))
            {
                return (uint)CoffeeFileCategory.NONE;
            }
            if (string.Equals(Path.GetExtension(path), ".apk", StringComparison.OrdinalIgnoreCase))
            {
                return (uint)CoffeeFileCategory.APP;
            }
            string mime = FileTool.GetMimeTypeByName(Path.GetFileName(path));
            if (mime.StartsWith("image/"))
            {
                return (uint)CoffeeFileCategory.PITCTURE;
            }
            if (mime.StartsWith("audio/"))
            {
                return (uint)CoffeeFileCategory.AUDIO;
            }
            if (mime.StartsWith("video/"))
            {
                return (uint)CoffeeFileCategory.VIDEO;
            }
            if (mime.StartsWith("text/") || mime == "application/pdf" || mime.Contains("msword")
                || mime.Contains("ms-excel") || mime.Contains("ms-powerpoint") || mime.Contains("officedocument"))
            {
                return (uint)CoffeeFileCategory.DOCUMENT;
            }
            if (mime.Contains("zip") || mime.Contains("7z") || mime.Contains("tar") || mime.Contains("compress"))
            {
                return (uint)CoffeeFileCategory.COMPRESS;
            }
            return (uint)CoffeeFileCategory.NONE;
        }
    }
}
