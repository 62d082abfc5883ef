/*
 * Provides local file-system helpers that never throw. Each wrapper catches any exception, logs
 * its message under a "FileTool:" tag and returns null, or does nothing. It also provides a MIME
 * lookup by file name and a human-readable size formatter.
 */
using BelsaNex.Common;
using System;
using System.Globalization;
using System.IO;

namespace BelsaNex.Storage
{
    /// <summary>
    /// Local file helpers; each returns null or does nothing instead of throwing.
    /// </summary>
    public static class FileTool
    {
        private static readonly string[] SIZE_UNITS = { "B", "KB", "MB", "GB", "TB" };

        public static DirectoryInfo CreateFolder(string path)
        {
            try
            {
                return Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FileTool:CreateFolder", e.Message);
                return null;
            }
        }

        public static DirectoryInfo CreateFolder(string parent, string name)
        {
            // The parts are joined with a literal backslash rather than Path.Combine, so the
            // result is a Windows-style path.
            return CreateFolder(parent + "\\" + name);
        }

        public static DirectoryInfo OpenFolder(string path)
        {
            try
            {
                // A null, empty or missing path gives null without logging; only exceptions are
                // logged.
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                {
                    return null;
                }
                return new DirectoryInfo(path);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FileTool:OpenFolder", e.Message);
                return null;
            }
        }

        public static FileInfo OpenFile(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return null;
                }
                return new FileInfo(path);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FileTool:OpenFile", e.Message);
                return null;
            }
        }

        public static void DeleteFile(string path)
        {
            try
            {
                // A missing file is a silent no-op, so deleting twice is harmless.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FileTool:DeleteFile", e.Message);
            }
        }

        public static string GetMimeTypeByName(string name)
        {
            // The lookup goes by extension; an unknown extension maps to
            // "application/octet-stream".
            return System.Web.MimeMapping.GetMimeMapping(name);
        }

        /// <summary>
        /// 1536 gives "1.5 KB"; one decimal at most.
        /// </summary>
        public static string FormatFileSize(UInt64 size)
        {
            double value = size;
            int unit = 0;
            // The loop stops at TB, so very large sizes stay in TB, for example 2048 TB. Trace for
            // 1024: one division gives 1 and unit 1, which prints "1 KB" because "#" drops a zero
            // decimal. A size of 0 prints "0 B".
            while (value >= 1024 && unit < SIZE_UNITS.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // The invariant culture keeps the decimal separator a dot whatever the machine locale.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.#} {1}", value, SIZE_UNITS[unit]);
        }
    }
}
