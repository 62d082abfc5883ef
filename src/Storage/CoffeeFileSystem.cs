/*
 * Keeps an in-memory tree of MTP objects keyed by handle, together with the device storages, and
 * keeps three things in step as objects come and go: parent/child links, the recursive ChildNum
 * counters and each storage's free-space figure. Add(f, categoryID) attaches an object to its
 * category and registers it through Add(f, bool), which links it into cached parents and charges
 * its size. It then pushes the object's count up to the cached ancestors above those parents.
 * Delete reverses this: DeleteNative credits the space back and unlinks the object, then
 * ReduceNumReclusive lowers the ancestor counts. Objects that IsInBox accepts keep their cache
 * entry and links, and only their children are reset.
 */
using BelsaNex.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelsaNex.Storage
{
    /// <summary>
    /// MTP interface base: UInt32.MaxValue
    /// </summary>
    class CoffeeFileSystem
    {
        /// <summary>
        /// The handle of every storage root.
        /// </summary>
        public const UInt32 ROOT_HANDLE = UInt32.MaxValue;

        /// <summary>
        /// Object whose own entry, and whose direct child folders, are not unlinked or dropped from
        /// the cache when deleted; Delete resets their children instead. While null, no object gets
        /// this handling.
        /// </summary>
        public CoffeeFile InBox
        {
            get;
            set;
        }

        public CoffeeFileSystem()
        {
        }

        /// <summary>
        /// Cache behind every Get lookup; parent links are stored as handles on each file and
        /// resolved here, so a parent handle missing from this map is skipped by linking, counting
        /// and unlinking alike.
        /// </summary>
        Dictionary<UInt32, CoffeeFile> mDict = new Dictionary<UInt32, CoffeeFile>();
        /// <summary>
        /// Storages in the order added; with exactly two entries, space changes go to the primary
        /// storage whatever the file's StorageID is.
        /// </summary>
        List<CoffeeStorage> mStorages = new List<CoffeeStorage>();

        public void AddStorage(CoffeeStorage storage)
        {
            mStorages.Add(storage);
        }

        /// <summary>
        /// bChangeSpace 表示应该刷新StoragSpaceInfo
        /// </summary>
        /// <param name="f"></param>
        public void Add(CoffeeFile f, bool bChangeSpace = false)
        {
            // When a handle is already cached, the new object takes over and keeps all parent
            // handles of the old one, so a file reached through several parents stays linked to
            // each. Its space is already counted, so it is not counted again.
            bool bKnown = mDict.ContainsKey(f.Handle);
            if (bKnown)
            {
                //合并所有父ID
                foreach (var parent in mDict[f.Handle].Parents)
                {
                    f.AddParent(parent);
                }

                mDict[f.Handle] = f;
            }
            else
            {
                mDict.Add(f.Handle, f);
            }

            //维护parent关系
            foreach (var v in f.Parents)
            {
                // Each cached parent takes f as a child; CoffeeFile.Add raises that parent's
                // counts only when the handle was not yet among its children, so re-adding a known
                // handle does not count it twice.
                var pf = Get(v);
                if (pf != null)
                    pf.Add(f);
            }

            // Space is charged only for a handle not seen before, so refreshing a cached object
            // leaves free space as it was.
            if (bChangeSpace && !bKnown)
            {
                //仅支持 内存＋SD
                if (mStorages.Count == 2)
                {
                    var primary = GetPrimary();
                    if (primary != null)
                        AddSizeReclusive(primary, f);
                }
                else
                {
                    foreach (var v in mStorages)
                    {
                        if (v.StorageID == f.StorageID)
                        {
                            // Every storage with a matching ID is charged here, while DeleteNative
                            // stops at the first match.
                            AddSizeReclusive(v, f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Charges only file sizes: a folder's own Size is ignored and its subtree is walked
        /// through Children. Example: a folder holding a 10-byte file and a subfolder with a 5-byte
        /// file leads to AddFile(10) and AddFile(5).
        /// </summary>
        void AddSizeReclusive(CoffeeStorage store, CoffeeFile f)
        {
            if (f.BasicProperties.IsFolder)
            {
                foreach (var v in f.Children)
                {
                    if (v.BasicProperties.IsFolder)
                        AddSizeReclusive(store, v);
                    else store.AddFile(v.BasicProperties.Size);
                }
            }
            else store.AddFile(f.BasicProperties.Size);
        }

        /// <summary>
        /// Raises ChildNum of every cached ancestor above f, not f itself: a folder child adds its
        /// own ChildNum, a file adds 1. Recursion climbs each parent chain until a handle is not
        /// cached, so an ancestor reached by two paths is raised once per path.
        /// </summary>
        void AddNumReclusive(CoffeeFile f, CoffeeFile child)
        {
            foreach (var v in f.Parents)
            {
                var pf = Get(v);
                if (pf != null)
                {
                    if (child.BasicProperties.IsFolder)
                        pf.BasicProperties.ChildNum += child.BasicProperties.ChildNum;
                    else pf.BasicProperties.ChildNum += 1;

                    AddNumReclusive(pf, child);
                }
            }
        }

        public void Add(CoffeeFile f, UInt32 categoryID)
        {
            // cf is the category object; when it is not cached, f is added with only the parents
            // it already has and no category link is made.
            var cf = Get(categoryID);
            int oldChildNum = 0;
            if (cf != null)
            {
                // A file under handle 0 is also linked to the picture category.
                if (categoryID == (UInt32)CoffeeFileCategory.PITCTURE)
                {
                    // Only a file directly under handle 0 is linked straight to the picture
                    // category; for any other file the category's count before the add is saved so
                    // the check below can tell whether it moved.
                    if (f.Parent(0))
                    {
                        f.AddParent(categoryID);
                        cf.Add(f);
                    }
                    else
                    {
                        oldChildNum = cf.BasicProperties.ChildNum;
                    }
                }
                else
                    f.AddParent(cf.Handle);
            }

            // Links f into each cached parent, which raises those direct parents' counts.
            Add(f, true);

            //increase all parents
            foreach (var v in f.Parents)
            {
                var pf = Get(v);
                if (pf != null)
                {
                    // Direct parents were already raised by the linking above, so the walk starts
                    // at each parent and raises only the ancestors above it.
                    AddNumReclusive(pf, f);
                }
            }

            // for root's static child
            if (cf != null
            && categoryID == (UInt32)CoffeeFileCategory.PITCTURE
            && f.BasicProperties.IsFolder == false)
            {
                // Example: the picture category holds 4 and a file lands in folder 77. If 77 sits
                // under the category, the ancestor walk already made it 5 and nothing more
                // happens; otherwise it is still 4 and is bumped to 5 here.
                if (oldChildNum == cf.BasicProperties.ChildNum)
                    cf.BasicProperties.ChildNum++;

                Logger.Instance.Debug("CoffeeFileSystem:Add", oldChildNum.ToString() + "--" + cf.BasicProperties.ChildNum.ToString());
            }
        }

        /// <summary>
        /// Just Delete from cache
        /// </summary>
        /// <param name="f"></param>
        void DeleteNative(CoffeeFile f)
        {
            //仅支持 内存＋SD
            if (mStorages.Count == 2)
            {
                // As in Add, two storages means the primary takes the change; file sizes of the
                // whole subtree are credited back before the InBox test, so InBox members return
                // their space too.
                var primary = GetPrimary();
                if (primary != null)
                    ReduceSizeReclusive(primary, f);
            }
            else
            {
                foreach (var v in mStorages)
                {
                    if (v.StorageID == f.StorageID)
                    {
                        ReduceSizeReclusive(v, f);
                        // Only the first storage with a matching ID is credited.
                        break;
                    }
                }
            }

            if (!IsInBox(f))
            {
                // Snapshot of parent handles; Remove on each cached parent lowers that parent's
                // ChildNum and ChildNum_No_Cate. f keeps its own parent handles, which Delete
                // still walks afterwards.
                var deleteArray = f.Parents.ToArray();
                //remove child from parent first
                foreach (var h in deleteArray)
                {
                    var ff = Get(h);
                    if (ff != null)
                        ff.Remove(f);
                }

                // After this, Get for this handle returns null.
                if (mDict.ContainsKey(f.Handle))
                    mDict.Remove(f.Handle);
            }
        }

        /// <summary>
        /// Mirror of AddSizeReclusive: credits back each file size in the subtree and skips folder
        /// sizes.
        /// </summary>
        void ReduceSizeReclusive(CoffeeStorage store, CoffeeFile f)
        {
            if (f.BasicProperties.IsFolder)
            {
                foreach (var v in f.Children)
                {
                    if (v.BasicProperties.IsFolder)
                        ReduceSizeReclusive(store, v);
                    else store.DeleteFile(v.BasicProperties.Size);
                }
            }
            else store.DeleteFile(f.BasicProperties.Size);
        }

        /// <summary>
        /// Mirror of AddNumReclusive for the ancestors above f; each count is clamped at 0 so a
        /// subtraction larger than the stored count cannot leave it negative.
        /// </summary>
        void ReduceNumReclusive(CoffeeFile f, CoffeeFile child)
        {
            foreach (var v in f.Parents)
            {
                var pf = Get(v);
                if (pf != null)
                {
                    if (child.BasicProperties.IsFolder)
                        pf.BasicProperties.ChildNum -= child.BasicProperties.ChildNum;
                    else pf.BasicProperties.ChildNum -= 1;

                    if (pf.BasicProperties.ChildNum < 0)
                        pf.BasicProperties.ChildNum = 0;

                    ReduceNumReclusive(pf, child);
                }
            }
        }

        /// <summary>
        /// A handle equal to InBox's counts; beyond that, only folders directly under InBox
        /// qualify, so files under InBox are treated like any other object.
        /// </summary>
        bool IsInBox(CoffeeFile f)
        {
            if (InBox == null || f == null)
                return false;

            if (InBox.Equals(f))
                return true;

            if (f.Parent(InBox.Handle) && f.BasicProperties.IsFolder)
                return true;

            return false;
        }

        public void Delete(CoffeeFile f)
        {
            DeleteNative(f);

            if (IsInBox(f))
            {
                // A folder directly under InBox stays cached and linked to its parents, but its
                // children, counts and navigation flag are reset.
                if (f.Parent(InBox.Handle))
                {
                    f.Clear();
                }
                else
                {
                    //It's InBox
                    if (f.Equals(InBox))
                    {
                        //clear children's navi status
                        foreach (var v in f.Children)
                            v.Clear();
                    }
                }
            }
            else
            {
                // DeleteNative already lowered each direct parent through Remove, so only the
                // ancestors above each parent are lowered here.
                foreach (var v in f.Parents)
                {
                    var fh = Get(v);
                    if (fh != null)
                    {
                        ReduceNumReclusive(fh, f);

                        // Others's handle child , 如果为 0，in memory delete
                        if (fh.CategoryID == (UInt32)CoffeeFileCategory.PITCTURE)
                        {
                            // A folder under the picture category that becomes empty is dropped
                            // from that category, but the category itself is kept.
                            if (fh.Handle != fh.CategoryID
                                && fh.BasicProperties.ChildNum == 0)
                            {
                                // Removing fh from its category object subtracts fh's count, now
                                // 0, and lowers the category's direct count by one; the test above
                                // excludes the category root, whose handle equals its CategoryID.
                                var cf = Get(fh.CategoryID);
                                if (cf != null)
                                    cf.Remove(fh);
                            }
                        }
                    }
                }
            }
        }

        public CoffeeFile Get(UInt32 h)
        {
            // Returns null for unknown handles, which is how callers skip parents that are not
            // cached.
            return mDict.ContainsKey(h) ? mDict[h] : null;
        }

        public CoffeeStorage GetVirtualStorage()
        {
            // First virtual storage in the order added.
            foreach (var v in mStorages)
            {
                if (v.IsVirtual)
                    return v;
            }

            return null;
        }

        /// <summary>
        /// if have not, return 0
        /// </summary>
        /// <returns></returns>
        public UInt32 GetVirtualStorageID()
        {
            var storage = GetVirtualStorage();
            if (storage != null)
                return storage.StorageID;

            return 0;
        }

        /// <summary>
        /// 手机存储＋SD卡
        /// </summary>
        /// <returns></returns>
        public List<CoffeeStorage> GetPhysicalStorages()
        {
            // A new list on each call, in the order added, so callers may change it without
            // touching the storage list.
            List<CoffeeStorage> storages_phone = new List<CoffeeStorage>();

            foreach (var v in mStorages)
            {
                if (!v.IsVirtual)
                    storages_phone.Add(v);
            }

            return storages_phone;
        }

        /// <summary>
        /// 获取主存储
        /// </summary>
        /// <returns></returns>
        public CoffeeStorage GetPrimary()
        {
            // First storage flagged primary; when there is none, the two-storage space updates in
            // Add and DeleteNative are skipped.
            foreach (var v in mStorages)
            {
                if (v.Primary)
                    return v;
            }

            return null;
        }

        /// <summary>
        /// 仅仅用于模拟数据使用
        /// </summary>
        public void Clear()
        {
            // InBox is left as it was.
            mDict.Clear();
            mStorages.Clear();
        }
    }
}
