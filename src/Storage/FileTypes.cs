/*
 * Models one object of the device tree and one device storage. CoffeeFile holds a handle, a set of
 * parent handles and a map from child handles to objects, plus counters in BasicProperties:
 * ChildNum counts files, with a folder child adding its own ChildNum, and ChildNum_No_Cate counts
 * direct children. Add and Remove keep both counters in step. Each CoffeeFile owns a FileReader
 * and a FileWriter, which SetSendParameter and SetSaveParameter open for a transfer. CoffeeStorage
 * wraps the MTP storage info, owns a root folder under ROOT_HANDLE and rebuilds its free/total
 * text whenever AddFile or DeleteFile changes the free space.
 */
using BelsaNex.Common;
using BelsaNex.Mtp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelsaNex.Storage
{
    public class CoffeeFile
    {
        public FileReader Reader
        {
            get;
            private set;
        }

        public FileWriter Writer
        {
            get;
            private set;
        }

        public CoffeeFileBasicProperties BasicProperties { get; private set; }

        public UInt32 Handle { get; private set; }

        /// <summary>
        /// Returns a copy, so callers may iterate it while AddParent changes the set.
        /// </summary>
        public IReadOnlyList<UInt32> Parents
        {
            get { return mParents.ToArray(); }
        }

        public string LocalPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Snapshot of child objects; handles registered through SetChildHandles appear here as
        /// null until an object is added for them.
        /// </summary>
        public IReadOnlyList<CoffeeFile> Children
        {
            get { return mChildren.Values.ToArray(); }
        }

        public IReadOnlyList<UInt32> ChildHandles
        {
            get { return mChildren.Keys.ToArray(); }
        }

        public UInt32 StorageID
        {
            get;
            private set;
        }

        public UInt32 CategoryID
        {
            get;
            set;
        }

        /// <summary>
        /// True for a category handle or ROOT_HANDLE; each constructor sets it once from the
        /// handle.
        /// </summary>
        private bool IsRoot
        {
            get;
            set;
        }

        public bool IsVirtualNavigate
        {
            get;
            set;
        }

        /// <summary>
        /// Handle 0 is never a root; any CoffeeFileCategory value, or ROOT_HANDLE, is, so category
        /// objects and the storage root both count as roots.
        /// </summary>
        public static bool IsRootHandle(UInt32 handle)
        {
            if (handle == 0)
                return false;

            foreach (var v in System.Enum.GetValues(typeof(Common.CoffeeFileCategory)))
            {
                if ((UInt32)v == handle)
                    return true;
            }

            return (handle == CoffeeFileSystem.ROOT_HANDLE);
        }

        //====nav status
        public bool Navigated
        {
            // Set by SetChildHandles and cleared by Clear and UnNavigate; UnNavigate leaves the
            // children in place.
            get;
            private set;
        }


        /// <summary>
        /// Child handle to object; a null value is a placeholder left by SetChildHandles.
        /// </summary>
        Dictionary<UInt32, CoffeeFile> mChildren = new Dictionary<UInt32, CoffeeFile>();
        /// <summary>
        /// Parent handles only, resolved to objects through CoffeeFileSystem.Get; a file may sit
        /// under several parents.
        /// </summary>
        HashSet<UInt32> mParents = new HashSet<UInt32>();

        /// <summary>
        /// normal file
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="hdl"></param>
        /// <param name="prop"></param>
        public CoffeeFile(CoffeeFile parent, UInt32 hdl, CoffeeFileBasicProperties prop)
        {
            // With a parent, StorageID falls back to the parent's when the properties carry 0, and
            // CategoryID is inherited; without a parent both stay 0.
            if (parent != null)
            {
                AddParent(parent.Handle);
                this.StorageID = (prop.StorageID == 0) ? parent.StorageID : prop.StorageID;
                this.CategoryID = parent.CategoryID;
            }

            Handle = hdl;
            BasicProperties = prop;

            IsRoot = IsRootHandle(hdl);

            Reader = new FileReader(this);
            Writer = new FileWriter(this);
        }

        /// <summary>
        /// root and root's children
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="storageId"></param>
        /// <param name="hdl"></param>
        /// <param name="prop"></param>
        public CoffeeFile(CoffeeFile parent, UInt32 storageId, UInt32 hdl, CoffeeFileBasicProperties prop)
        {
            if (parent != null)
            {
                AddParent(parent.Handle);
            }

            Handle = hdl;
            BasicProperties = prop;
            // Always a folder; this sets IsFolder on the very properties object passed in.
            BasicProperties.IsFolder = true;

            StorageID = storageId;
            IsRoot = IsRootHandle(hdl);

            // A root handle is its own category, so the storage root gets ROOT_HANDLE as its
            // CategoryID; any other handle gets 0.
            if (IsRoot)
                this.CategoryID = hdl;
            else this.CategoryID = 0;

            Reader = new FileReader(this);
            Writer = new FileWriter(this);
        }

        /// <summary>
        /// root's child
        /// </summary>
        /// <param name="storageID"></param>
        /// <param name="categoryID"></param>
        /// <param name="parent"></param>
        /// <param name="hdl"></param>
        /// <param name="file"></param>
        /// <param name="bFolder"></param>
        public CoffeeFile(UInt32 storageID, UInt32 categoryID, UInt32 parent, UInt32 hdl, string file, bool bFolder)
        {
            // New properties in which only IsFolder is set below, so name, size and counts start
            // at their defaults.
            BasicProperties = new CoffeeFileBasicProperties();

            ///////// Set Parent, Use parent and children relationship
            AddParent(parent);

            Handle = hdl;
            IsRoot = IsRootHandle(hdl);

            StorageID = storageID;
            this.CategoryID = categoryID;
            // SetSendParameter later reads the file from this path.
            LocalPath = file;

            BasicProperties.IsFolder = bFolder;

            Reader = new FileReader(this);
            Writer = new FileWriter(this);
        }

        /// <summary>
        /// root's child
        /// </summary>
        /// <param name="storageID"> parent's StorageID </param>
        /// <param name="categoryID"> category, maybe 0 </param>
        /// <param name="parent"> Parent </param>
        /// <param name="hdl"> Self </param>
        /// <param name="prop"> properties </param>
        public CoffeeFile(UInt32 storageID, UInt32 categoryID, UInt32 parent, UInt32 hdl, CoffeeFileBasicProperties prop)
        {
            // The supplied properties object is kept as is, so its counters are shared with
            // whoever passed it in.
            BasicProperties = prop;

            AddParent(parent);

            Handle = hdl;
            IsRoot = IsRootHandle(hdl);

            StorageID = storageID;
            this.CategoryID = categoryID;

            Reader = new FileReader(this);
            Writer = new FileWriter(this);
        }

        /// <summary>
        /// child's child
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        private bool Add(UInt32 handle)
        {
            // Registers a handle with a null placeholder and leaves the counts alone; an existing
            // entry, placeholder or object, is not touched.
            if (!mChildren.ContainsKey(handle))
            {
                mChildren.Add(handle, null);
                return true;
            }

            return false;
        }

        /// <summary>
        /// child's child
        /// </summary>
        /// <param name="f"></param>
        /// <returns></returns>
        public bool Add(CoffeeFile f)
        {
            if (f == null)
                return false;

            // A new handle raises ChildNum by the child's ChildNum for a folder or by 1 for a
            // file, and ChildNum_No_Cate by 1; adding a folder holding 3 files gives +3 and +1. A
            // known handle only swaps the stored object, so filling a placeholder changes no
            // counts and returns false.
            if (!mChildren.ContainsKey(f.Handle))
            {
                mChildren.Add(f.Handle, f);
                if (f.BasicProperties.IsFolder)
                {
                    BasicProperties.ChildNum += f.BasicProperties.ChildNum;
                }
                else BasicProperties.ChildNum += 1;
                BasicProperties.ChildNum_No_Cate += 1;
                return true;
            }
            else
            {
                mChildren[f.Handle] = f;
                return false;
            }
        }

        public void AddParent(UInt32 handle)
        {
            if (!mParents.Contains(handle))
                mParents.Add(handle);
        }

        public bool Parent(UInt32 handle)
        {
            if (!mParents.Contains(handle))
                return false;

            return true;
        }

        /// <summary>
        /// 局部刷新 Like ContentDataObserver
        /// </summary>
        /// <param name="f"></param>
        public void Remove(CoffeeFile f)
        {
            if (f != null)
            {
                // Only a handle present in the map changes counts, so a second Remove of the same
                // handle does nothing.
                if (mChildren.ContainsKey(f.Handle))
                {
                    mChildren.Remove(f.Handle);

                    if (f.BasicProperties.IsFolder)
                    {
                        // Uses the folder's ChildNum at removal time, which can differ from what
                        // was added if it changed since; the clamps below keep both counts at 0 or
                        // more.
                        BasicProperties.ChildNum -= f.BasicProperties.ChildNum;
                    }
                    else BasicProperties.ChildNum -= 1;

                    BasicProperties.ChildNum_No_Cate -= 1;

                    if (BasicProperties.ChildNum < 0)
                        BasicProperties.ChildNum = 0;
                    if (BasicProperties.ChildNum_No_Cate < 0)
                        BasicProperties.ChildNum_No_Cate = 0;
                }
            }
        }

        /// <summary>
        /// child 
        /// copy from outside
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        public CoffeeFile Find(UInt32 handle)
        {
            // Null both for unknown handles and for placeholders from SetChildHandles.
            return mChildren.ContainsKey(handle) ? mChildren[handle] : null;
        }

        public void SetChildHandles(UInt32[] array)
        {
            // Marked navigated even when the array is null; handles already present keep their
            // objects.
            Navigated = true;

            if (array == null)
                return;

            foreach (UInt32 h in array)
                Add(h);
        }

        public void Clear()
        {
            Navigated = false;
            // Parents are kept, so the object stays linked upward while its children and counts
            // restart from zero.
            mChildren.Clear();

            BasicProperties.ChildNum = 0;
            BasicProperties.ChildNum_No_Cate = 0;
        }

        /// <summary>
        /// clear handles
        /// </summary>
        public void UnNavigate()
        {
            Navigated = false;
        }

        public override bool Equals(object o)
        {
            CoffeeFile c = o as CoffeeFile;
            if (c == null)
                return false;

            // Equality is by handle alone, so two objects for one handle compare equal; IsInBox
            // relies on this.
            return c.Handle == Handle;
        }

        void InitFileProperties(string path)
        {
            try
            {
                // Name comes from the path; size and MIME type are set only for a file for which
                // FileTool.OpenFile gives a non-null result. Errors are logged and earlier values
                // stay.
                BasicProperties.Name = System.IO.Path.GetFileName(path);
                var fi = FileTool.OpenFile(path);
                if (!BasicProperties.IsFolder && fi != null)
                {
                    BasicProperties.Size = (UInt64)fi.Length;
                    BasicProperties.MimeType = FileTool.GetMimeTypeByName(BasicProperties.Name);
                }
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("CoffeeFile:Save", ex.Message);
            }
        }

        /// <summary>
        /// 接收参数配置
        /// </summary>
        /// <param name="file"></param>
        public bool SetSaveParameter(string file, IFileTransfer cb, System.Threading.CancellationToken token)
        {
            try
            {
                // LocalPath is recorded before the writer opens the file, so it stays set even
                // when Load fails; a later receive failure clears it through ReceiveFailed.
                LocalPath = file;
                return Writer.Load(file, cb, token);
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("CoffeeFile:SetSaveParameter", ex.Message);
                return false;
            }
        }

        public bool SetSaveParameter(string folder)
        {
            try
            {
                // Folders need no stream; only the target path is stored.
                LocalPath = folder;
                return true;
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("CoffeeFile:SetSaveParameter", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 发送参数配置
        /// </summary>
        public bool SetSendParameter(IFileTransfer cb, System.Threading.CancellationToken token)
        {
            try
            {
                // A folder only refreshes its name and returns true; a file refreshes name, size
                // and MIME type, then the reader opens LocalPath and its result is returned.
                if (BasicProperties.IsFolder)
                {
                    InitFileProperties(LocalPath);
                }
                else
                {
                    InitFileProperties(LocalPath);
                    return Reader.Load(LocalPath, cb, token);
                }
                return true;
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("CoffeeFile:SetSendParameter", ex.Message);
                return false;
            }
        }

        public void ReceiveFailed()
        {
            // Called by FileWriter after it deletes a partial file, so LocalPath no longer names
            // that file.
            LocalPath = null;
        }
    }

    public class CoffeeStorage
    {
        private MtpStorageInfo mStorageInfo;
        private CoffeeFile mRoot;
        private string mSpaceInfo;

        public UInt32 StorageID { get; private set; }

        public CoffeeStorage(UInt32 id, MtpStorageInfo info)
        {
            mStorageInfo = info;
            StorageID = id;
            // Built with the storage-root constructor, so the root is a folder whose CategoryID is
            // ROOT_HANDLE.
            mRoot = new CoffeeFile(null, id, CoffeeFileSystem.ROOT_HANDLE, new CoffeeFileBasicProperties());

            RefreshSpaceInfo();
        }

        private void RefreshSpaceInfo()
        {
            string free = FileTool.FormatFileSize(mStorageInfo.FreeSpaceInBytes);
            string total = FileTool.FormatFileSize(mStorageInfo.MaxCapability);

            SpaceInfo = string.Format("{0}/{1}", free, total);

            Total = total;
            Free = free;
        }

        public void AddFile(UInt64 size)
        {
            // Free space drops by the file size and the free/total text is rebuilt; DeleteFile
            // does the reverse.
            mStorageInfo.FreeSpaceInBytes -= size;
            string free = FileTool.FormatFileSize(mStorageInfo.FreeSpaceInBytes);
            string total = FileTool.FormatFileSize(mStorageInfo.MaxCapability);

            SpaceInfo = string.Format("{0}/{1}", free, total);

            Total = total;
            Free = free;
        }

        public void DeleteFile(UInt64 size)
        {
            mStorageInfo.FreeSpaceInBytes += size;
            string free = FileTool.FormatFileSize(mStorageInfo.FreeSpaceInBytes);
            string total = FileTool.FormatFileSize(mStorageInfo.MaxCapability);

            SpaceInfo = string.Format("{0}/{1}", free, total);

            Total = total;
            Free = free;
        }

        /// <summary>
        /// virtual storage
        /// </summary>
        public bool IsVirtual
        {
            get
            {
                // Virtual and primary storages are told apart by StorageType alone.
                return (mStorageInfo.StorageType == (UInt16)MtpStorageType.VIRTUAL);
            }
        }

        public CoffeeFile Root
        {
            get { return mRoot; }
        }

        /// <summary>
        /// storage name, main phone or memory card
        /// </summary>
        public string Name
        {
            get { return mStorageInfo.StorageDescription; }
        }

        public string SpaceInfo
        {
            get { return mSpaceInfo; }
            set { mSpaceInfo = value; }
        }

        public bool Primary
        {
            get
            {
                return (mStorageInfo.StorageType == (UInt16)MtpStorageType.PRIMARY_FIXED);
            }
        }

        public string Total { get; private set; }
        public string Free { get; private set; }
    }
}
