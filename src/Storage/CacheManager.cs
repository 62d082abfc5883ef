/*
 * Keeps a per-device on-disk cache under the local application data folder, with a FileCache
 * folder for cached files and a Thumbnail folder for thumbnail bytes. The constructor builds the
 * folder tree, and on the way it removes the whole Cache folder if that folder has gone unaccessed
 * for two or more days. Cache names come from a file's handle plus its creation-date text.
 * GetThumbnail, StoreThumbnail and DeleteThumbnail all reach the same file through
 * GetThumbnailPath. Each method catches its own exceptions, logs the message and returns null or
 * nothing instead of throwing.
 */
using BelsaNex.Common;
using System;
using System.IO;

namespace BelsaNex.Storage
{
    /**
     * 作用：实现文件缓存的功能
     * 
     * 目录结构：
     *  MateTrans
     *      Log
     *      devid
     *          Cache
     *              FileCache
     *              Thumbnail
     */
    public class CacheManager
    {
        /// <summary>
        /// These are set only by Init. If Init fails partway, the fields not yet assigned stay
        /// null, and the path getters then return null.
        /// </summary>
        private DirectoryInfo mRoot;
        private DirectoryInfo mFileCache;
        private DirectoryInfo mThumbCache;

        public CacheManager(string devid)
        {
            Init(devid);
        }

        private void Init(string devid)
        {
            try
            {
                //初始化整个CACHE目录环境
                string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                // Folder paths are joined with backslashes throughout, so the layout assumes
                // Windows separators.
                path += @"\MateTrans";

                //Log目录
                FileTool.CreateFolder(Path.GetFullPath(path + @"\Log"));
                //MateTrans/devid
                path += "\\" + devid;
                // The steps below run in order: a stale Cache folder is deleted first, and
                // FileCache and Thumbnail are created afterwards, so a stale cache comes back
                // empty rather than missing.
                mRoot = FileTool.CreateFolder(Path.GetFullPath(path));
                //Cache目录
                string cache_path = path + "\\" + "Cache";

                //自动删除超过2天未访问的缓存文件夹
                AutoDelete(cache_path);
                //缓存文件的目录
                mFileCache = FileTool.CreateFolder(Path.GetFullPath(cache_path + "\\" + "FileCache"));
                //缓存图片的目录
                mThumbCache = FileTool.CreateFolder(Path.GetFullPath(cache_path + "\\" + "Thumbnail"));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and construction still completes.
                Logger.Instance.Error("CacheManager:Init", ex.Message);
            }
        }

        /// <summary>
        /// TimeSpan.Days counts whole days, so 47 hours gives 1 and keeps the folder, while 48
        /// hours gives 2 and deletes it with everything inside. Only the Cache folder's own access
        /// time is checked, not that of each file. Any exception is logged and does not stop Init.
        /// </summary>
        private void AutoDelete(string path)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                DateTime last_accesstime = dir.LastAccessTime;
                TimeSpan age = DateTime.Now - last_accesstime; //缓存时间设定为2天
                if (age.Days >= 2)
                {
                    dir.Delete(true);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CacheManager:AutoDelete", ex.Message);
            }
        }

        /// <summary>
        /// Builds the thumbnail name from the handle and, when present, the creation-date text with
        /// spaces, slashes and colons removed. For example, handle 42 with text "a/b c:d" yields
        /// "42_abcd". With no date text the name is just the handle. Returns null if anything
        /// throws.
        /// </summary>
        private string GetName(CoffeeFile f)
        {
            try
            {
                string name = f.Handle.ToString();
                if (!String.IsNullOrEmpty(f.BasicProperties.DateCreated))
                {
                    string date = f.BasicProperties.DateCreated.Replace(" ", "");
                    date = date.Replace("/", "");
                    date = date.Replace(":", "");
                    name += "_" + date;
                }
                return name;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CacheManager:GetName", ex.Message);
                return null;
            }
        }

        /*用于获取文件缓存至本地时的文件名*/
        private string GetFileName(CoffeeFile f)
        {
            // Builds the same name as GetName, then appends the extension of the file's own name.
            // Handle 42, date text "a/b c:d" and name "x.jpg" give "42_abcd.jpg", whereas
            // thumbnail names carry no extension.
            try
            {
                string name = f.Handle.ToString();
                if (!String.IsNullOrEmpty(f.BasicProperties.DateCreated))
                {
                    string date = f.BasicProperties.DateCreated.Replace(" ", "");
                    date = date.Replace("/", "");
                    date = date.Replace(":", "");
                    name += "_" + date;
                }

                if (!String.IsNullOrEmpty(f.BasicProperties.Name))
                {
                    string format = Path.GetExtension(f.BasicProperties.Name);
                    name += format;
                }
                return name;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CacheManager:GetName", ex.Message);
                return null;
            }
        }

        public string GetCachedPath(CoffeeFile f)
        {
            try
            {
                if (mFileCache != null)
                {
                    return mFileCache.FullName + "\\" + GetFileName(f);
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CacheManager:GetCachedPath", ex.Message);
                return null;
            }
        }

        public string GetThumbnailPath(CoffeeFile f)
        {
            try
            {
                if (mThumbCache != null)
                {
                    return mThumbCache.FullName + "\\" + GetName(f);
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CacheManager:GetThumbnailPath", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Accepts null, so finally blocks can call it whether or not a stream was ever opened.
        /// </summary>
        private void DisposeFileStream(FileStream fs)
        {
            try
            {
                if (fs != null)
                {
                    fs.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CacheManager:DisposeFileStream", ex.Message);
            }
        }

        public byte[] GetThumbnail(CoffeeFile f)
        {
            FileStream fs = null;
            try
            {
                FileInfo file = FileTool.OpenFile(GetThumbnailPath(f));
                if (file != null)
                {
                    fs = file.OpenRead();
                    // The buffer is sized from the file length up front, and the loop fills it in
                    // place.
                    byte[] data = new byte[file.Length];
                    int offset = 0, length = 0, read_length = 0;
                    length = (int)file.Length;

                    // Read may return fewer bytes than asked for, so the loop keeps reading into
                    // the remaining space. For a 10-byte file read as 6 and then 4, offset ends at
                    // 10 and length at 0, and the next Read returns 0.
                    while ((read_length = fs.Read(data, offset, length)) > 0)
                    {
                        length -= read_length;
                        offset += read_length;
                    }

                    return data;
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CacheManager:GetThumbnail", ex.Message);
                return null;
            }
            finally
            {
                DisposeFileStream(fs);
            }
        }

        public void StoreThumbnail(CoffeeFile f, byte[] data)
        {
            FileStream fs = null;
            try
            {
                string path = GetThumbnailPath(f);
                // An existing thumbnail is kept as it is and never overwritten. The finally block
                // still runs on this early return, with fs still null.
                if (File.Exists(path))
                    return;
                // FileMode.Create makes the file or truncates it. A null data argument throws, and
                // the exception is logged.
                fs = new FileStream(path, FileMode.Create);
                fs.Write(data, 0, data.Length);
                return;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CacheManager:StoreThumbnail", ex.Message);
            }
            finally
            {
                DisposeFileStream(fs);
            }
        }

        public void DeleteThumbnail(CoffeeFile f)
        {
            try
            {
                // Removes the thumbnail at the same path that storing and reading compute.
                FileTool.DeleteFile(GetThumbnailPath(f));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CacheManager:DeleteThumbnail", ex.Message);
            }
        }
    }
}
