/*
 * Wraps one MTP device connection and exposes background operations on it: opening a session,
 * browsing categories and folders, copying objects to and from local disk, deleting objects, and
 * reacting to device-side add and delete notifications. Each public Async method runs its worker
 * through Task.Run. The workers that open, browse, save, send or delete enclose their device calls
 * between BeginTranscation and EndTransaction on one shared SimpleMonitor, and return false when
 * entry fails. Every object they discover is registered by handle in the CoffeeFileSystem mFs,
 * which later navigations and notifications reuse. Thumbnails are cached through a CacheManager
 * created in OpenAsync, so OpenAsync must run before the other operations.
 */
using BelsaNex.Common;
using BelsaNex.Mtp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelsaNex.Interface;

namespace BelsaNex.Storage
{
    /// <summary>
    /// The instance passes itself to MtpDevice in the constructor as the IFileChanged receiver;
    /// OnFileAdded and OnFileDeleted at the bottom of the class are the methods of that interface.
    /// </summary>
    public class CoffeeDevice :  IFileChanged
    {
        /// <summary>
        /// Created once in the constructor and kept across OpenAsync and Close, so handlers
        /// registered through Register stay attached to the same device object.
        /// </summary>
        private MtpDevice mDevice;

        /// <summary>
        /// Null until OpenAsync runs. Any transaction method called earlier dereferences null in
        /// BeginTranscation, outside its try block, so the exception faults the returned Task.
        /// </summary>
        private SimpleMonitor mMonitor;

        private CoffeeFileSystem mFs;

        /// <summary>
        /// The same value goes to every monitor Enter, whether the caller passes a real token or
        /// CancellationToken.None.
        /// </summary>
        private const int TIME_OUT = 15000;

        /// <summary>
        /// Holds the source for the most recent OpenAsync or NavigateCategoriesAsync. Close cancels
        /// only this one, so tokens that callers pass to other Async methods are unaffected.
        /// </summary>
        private CancellationTokenSource mOpenCts;

        /// <summary>
        /// NONE reuses the child handles already stored on a folder. FULL_REFRESH clears the folder
        /// and also skips the mFs lookup, so every child is reread from the device. LOCAL_REFRESH
        /// calls UnNavigate so the handles are fetched again, but it still reuses files already
        /// registered in mFs.
        /// </summary>
        public enum NavigatePolicy
        {
            NONE,
            FULL_REFRESH,
            LOCAL_REFRESH
        }

        /// <summary>
        /// Built from the MAC in OpenAsync and null before that. The thumbnail helpers check for
        /// null, but GetCachePath does not.
        /// </summary>
        private CacheManager mCacheMgr;

        /// <summary>
        /// The class's own disconnect handler is registered here, before any caller can add
        /// handlers through Register.
        /// </summary>
        public CoffeeDevice()
        {
            mDevice = new MtpDevice(this);

            mFs = new CoffeeFileSystem();

            mDevice.Register(OnConnectionChanged);
        }

        /// <summary>
        /// A false result leads every caller to return without calling EndTransaction, so Exit only
        /// follows an Enter that succeeded.
        /// </summary>
        private bool BeginTranscation(CancellationToken token)
        {
            return mMonitor.Enter(TIME_OUT, token);
        }

        private void EndTransaction()
        {
            mMonitor.Exit();
        }

        /// <summary>
        /// Connection handlers go straight to the device, so callers see the same state changes
        /// that OnConnectionChanged handles.
        /// </summary>
        public void Register(EventHandler<ConnectionEventArgs> handler)
        {
            mDevice.Register(handler);
        }

        public void UnRegister(EventHandler<ConnectionEventArgs> handler)
        {
            mDevice.UnRegister(handler);
        }

        /// <summary>
        /// Handlers are never checked for duplicates: one added twice is notified twice. Null
        /// entries are skipped at notification time, and no method removes entries.
        /// </summary>
        private List<ICoffeeFileChanged> mFileChangedHandlerList = new List<ICoffeeFileChanged>();

        public void Register(ICoffeeFileChanged handler)
        {
            mFileChangedHandlerList.Add(handler);
        }

        /// <summary>
        /// Only DISCONNECTED is acted on. Unlike Close, it leaves mFs, the monitor and mOpenCts
        /// untouched.
        /// </summary>
        private void OnConnectionChanged(object sender, ConnectionEventArgs args)
        {
            if(args.State == ConnectionState.DISCONNECTED)
            {
                Logger.Instance.Error("CoffeeStorage:OnConnectionChanged", "connection disconnected.");
               mDevice.DisConnect();
            }
        }

        public string GetCachePath(CoffeeFile f)
        {
           return mCacheMgr.GetCachedPath(f);
        }

        /// <summary>
        /// The monitor, cancellation source, security keys and cache manager are set up on the
        /// calling thread before the background open starts. A call made right after OpenAsync
        /// returns therefore finds them in place, even while the connection is still opening.
        /// </summary>
        public Task<bool> OpenAsync(string hostname, string servicename, uint sessionid, bool bEncrypt, byte[] encrypt, byte[] decrypt, string mac)
        {
            mMonitor = new SimpleMonitor();

            mOpenCts = new CancellationTokenSource();

            // The keys are installed whether or not bEncrypt is set.
            MtpSecurity.Init(encrypt, decrypt);

            mCacheMgr = new CacheManager(mac);

            var token = mOpenCts.Token;
            // Task.Run unwraps the Task<bool> that the async Open returns, so the caller awaits
            // Open's own result rather than a nested task.
            return Task.Run(() =>
            {
                return Open(hostname, servicename, sessionid, bEncrypt, token);
            });
        }

        /// <summary>
        /// Steps run in a fixed order: connect, open the session, then enumerate storages. The
        /// first step that fails returns false, and an exception is logged and also becomes false.
        /// The finally block releases the monitor on every path after a successful entry.
        /// </summary>
        private async Task<bool> Open(string hostname, string servicename, uint sessionid, bool bEncrypt, CancellationToken token)
        {
            if (!BeginTranscation(token))
            {
                return false;
            }

            Logger.Instance.Info("CoffeeDevice:Open", "Open operation start");

            try
            {
                bool res = await mDevice.Open(hostname, servicename, bEncrypt, token);
                if (res == false)
                {
                    return false;
                }

                if (mDevice.OpenSession(sessionid, token) == false)
                {
                    return false;
                }

                // A storage whose info cannot be read is skipped inside GetStorages, so Open can
                // succeed with fewer storages than the device reported.
                return GetStorages(token);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:Open", e.Message);
                return false;
            }
            finally
            {
                Logger.Instance.Info("CoffeeDevice:Open", "Open operation end");
                EndTransaction();
            }
        }

        /// <summary>
        /// Steps run in this order: clear the file tree, disconnect, dispose the monitor, cancel
        /// the open or navigation token. An exception in any step skips the steps after it and
        /// returns false. mCacheMgr and the disposed monitor stay referenced until the next
        /// OpenAsync replaces them.
        /// </summary>
        public bool Close()
        {
            try
            {
                mFs.Clear();
                mDevice.DisConnect();
                if (mMonitor != null)
                {
                    mMonitor.Dispose();
                }

                if (mOpenCts != null)
                {
                    // A running Open or NavigateCategories holding this token sees the
                    // cancellation at its next check. Setting the field to null makes a second
                    // Close skip this step.
                    mOpenCts.Cancel();
                    mOpenCts = null;
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:Close", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false only when the ID list itself cannot be read. A device that reports no
        /// storages gives true with nothing added.
        /// </summary>
        private bool GetStorages(CancellationToken token)
        {
            MtpUIntArray storages = new MtpUIntArray();

            if (mDevice.GetStorageIDs(storages, token) == false)
            {
                return false;
            }

            MtpStorageInfo info;

            foreach (var stroage in storages.Vector)
            {
                if(mDevice.GetStorageInfo(stroage, token, out info))
                {
                    mFs.AddStorage(new CoffeeStorage(stroage, info));
                }
            }

            return true;
        }

        /// <summary>
        /// A failed read and an exception both give null, so callers treat both as "no device
        /// thumbnail".
        /// </summary>
        private byte[] GetThumb(uint handle, CancellationToken token)
        {
            try
            {
                MtpArray<byte> thumb = new MtpArray<byte>();
                if(mDevice.GetThumb(handle, thumb, token))
                {
                    return thumb.Vector;
                }

                return null;
            }
            catch(Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:GetThumb", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Replacing mOpenCts drops the previous source without cancelling it. From now on Close
        /// cancels this navigation instead of the earlier open.
        /// </summary>
        public Task<bool> NavigateCategoriesAsync(OnCoffeeFileReceived OnReceived)
        {
            mOpenCts = new CancellationTokenSource();
            var token = mOpenCts.Token;
            return Task.Run(() =>
            {
                return NavigateCategories(OnReceived, token);
            });
        }

        public CoffeeFile InBox
        {
            get
            {
                return mFs.InBox;
            }
        }

        /// <summary>
        /// Lists the handles under the virtual storage root. Each root-type handle becomes a
        /// category folder node with its child count. A handle of any other type is loaded as the
        /// inbox. OnReceived gets each category as it is built and then exactly one null as an end
        /// marker on every path: before the try when monitor entry fails, and from the finally
        /// block otherwise.
        /// </summary>
        private bool NavigateCategories(OnCoffeeFileReceived OnReceived, CancellationToken token)
        {
            if (!BeginTranscation(token))
            {
                ExecuteOnCoffeeFileReceivedDelegate(OnReceived, null, token);
                return false;
            }

            try
            {
                var virtualStorage = mFs.GetVirtualStorage();
                // Returning here still sends the null end marker and releases the monitor through
                // the finally block.
                if (virtualStorage == null)
                {
                    return false;
                }

                var root = virtualStorage.Root;
                var categories = new MtpUIntArray();
                uint numObjects = 0;

                if (mDevice.GetObjectHandles(root.StorageID, root.Handle, categories, token) == false)
                {
                    return false;
                }

                foreach (var cat in categories.Vector)
                {
                    if (token.IsCancellationRequested)
                    {
                        return false;
                    }

                    if (CoffeeFile.IsRootHandle(cat))
                    {
                        if (mDevice.GetNumObjects(root.StorageID, cat, token, out numObjects))
                        {
                            var basic = new CoffeeFileBasicProperties();
                            basic.ChildNum = (int)numObjects;
                            basic.IsFolder = true;
                            // Categories are appended to the root and registered in mFs. The inbox
                            // is created with no parent and is not added to root, so the count
                            // logged after the loop excludes it.
                            var catCoffeeFile = new CoffeeFile(root, root.StorageID, cat, basic);
                            root.Add(catCoffeeFile);
                            mFs.Add(catCoffeeFile, false);
                            ExecuteOnCoffeeFileReceivedDelegate(OnReceived, catCoffeeFile, token);
                        }
                        else
                        {
                            Logger.Instance.Error("CoffeeDevice:NavigateCategories", cat.ToString() + " load num objects error");
                            // One failed count aborts the whole walk, but categories added before
                            // the failure stay in root and mFs.
                            return false;
                        }
                    }
                    else
                    {
                        var propList = new MtpPropertyList();
                        if (mDevice.GetObjectPropertyList(cat, 1, propList, token))
                        {
                            var props = GetBasicProperties(propList);
                            CoffeeFile inboxCategory = new CoffeeFile(null, props.StorageID, cat, props);
                            mFs.Add(inboxCategory, false);
                            mFs.InBox = inboxCategory;
                        }
                        else
                        {
                            // An inbox that fails to load is only logged. The loop continues, and
                            // the method can still return true with InBox left unchanged.
                            Logger.Instance.Error("CoffeeDevice:NavigateCategories", cat.ToString() + " load inbox failed");
                        }
                    }
                }

                Logger.Instance.Info("CoffeeDevice:NavigateCategories", "Category count = " + root.Children.Count);
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:NavigateFolder", e.Message);
                return false;
            }
            finally
            {
                ExecuteOnCoffeeFileReceivedDelegate(OnReceived, null, token);
                EndTransaction();
            }
        }

        public List<CoffeeStorage> GetPhysicalStorages()
        {
            return mFs.GetPhysicalStorages();
        }

        /// <summary>
        /// The caller's token is used here, not mOpenCts, so Close does not cancel a folder
        /// navigation.
        /// </summary>
        public Task<bool> NavigateFolderAsync(CoffeeFile f, OnCoffeeFileReceived OnReceived, NavigatePolicy policy, CancellationToken token)
        {
            return Task.Run(() =>
            {
                return NavigateFolder(f, OnReceived, policy, token);
            });
        }

        /// <summary>
        /// Exceptions from the consumer are caught and logged. A faulty callback therefore cannot
        /// abort a navigation or skip the finally block that releases the monitor.
        /// </summary>
        private static void ExecuteOnCoffeeFileReceivedDelegate(OnCoffeeFileReceived OnReceived, CoffeeFile f, CancellationToken token)
        {
            if (OnReceived == null)
            {
                return;
            }

            try
            {
                OnReceived.Invoke(f, token);
            }
            catch(Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:ExecuteOnCoffeeFileReceivedDelegate", e.Message);
            }
        }

        /// <summary>
        /// Applies the policy. If the folder has no stored handles yet, it reads the child count
        /// and the child handles from the device. Each handle is then resolved in this order: an
        /// existing child of the folder, a file already in mFs, or a fresh property read from the
        /// device. Every resolved file is passed to OnReceived, followed by a null end marker. A
        /// cancellation partway through returns true with a partial result.
        /// </summary>
        private bool NavigateFolder(CoffeeFile folder, OnCoffeeFileReceived OnReceived, NavigatePolicy policy, CancellationToken token)
        {
            // This check runs before monitor entry, so a bad argument costs no wait. The consumer
            // still gets its null end marker.
            if (folder == null || folder.BasicProperties.IsFolder == false)
            {
                ExecuteOnCoffeeFileReceivedDelegate(OnReceived, null, token);
                return false;
            }

            if (!BeginTranscation(token))
            {
                ExecuteOnCoffeeFileReceivedDelegate(OnReceived, null, token);
                return false;
            }

            MtpUIntArray handles = null;
            MtpPropertyList properties = null;
            MtpPropertyList folderProps = null;
            try
            {
                handles = new MtpUIntArray();
                properties = new MtpPropertyList();

                if (policy == NavigatePolicy.FULL_REFRESH)
                {
                    folder.Clear();
                }
                else if (policy == NavigatePolicy.LOCAL_REFRESH)
                {
                    folder.UnNavigate();
                }

                if (folder.Navigated == false)
                {
                    // Root-type handles only have an object count available. Other folders take
                    // ChildNum and ChildNum_No_Cate from their own property list.
                    if (CoffeeFile.IsRootHandle(folder.Handle))
                    {
                        uint numObjects = 0;
                        if (mDevice.GetNumObjects(folder.StorageID, folder.Handle, token, out numObjects))
                        {
                            folder.BasicProperties.ChildNum = (int)numObjects;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        folderProps = new MtpPropertyList();
                        if (mDevice.GetObjectPropertyList(folder.Handle, 1, folderProps, token))
                        {
                            var basic = GetBasicProperties(folderProps);
                            folder.BasicProperties.ChildNum = basic.ChildNum;
                            folder.BasicProperties.ChildNum_No_Cate = basic.ChildNum_No_Cate;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    // A folder flagged for virtual navigation asks the device for its children
                    // under the virtual storage ID instead of its own storage.
                    uint action_storageID = folder.IsVirtualNavigate ? mFs.GetVirtualStorageID() : folder.StorageID;
                    if (mDevice.GetObjectHandles(action_storageID, folder.Handle, handles, token) == false)
                    {
                        return false;
                    }

                    folder.SetChildHandles(handles.Vector);
                }

                // A cancellation returns true, not false, so callers must check their token to
                // tell a partial listing from a complete one.
                if (token.IsCancellationRequested)
                {
                    Logger.Instance.Error("CoffeeStorage:NavigateFolder", folder.BasicProperties.Name + ":" + folder.Handle + " :  operation canceled 1");
                    return true;
                }

                foreach (var child in folder.ChildHandles)
                {
                    if (token.IsCancellationRequested)
                    {
                        Logger.Instance.Error("CoffeeStorage:NavigateFolder", folder.BasicProperties.Name + ":" + folder.Handle + " :  operation canceled 2");
                        return true;
                    }

                    // For a file already under this folder, only a null thumbnail triggers another
                    // fetch. A newly read file below also retries on an empty array.
                    var existed = folder.Find(child);
                    if (existed != null)
                    {
                        if (existed.BasicProperties.Thumbnail == null)
                        {
                            existed.BasicProperties.Thumbnail = AutoGetThumb(existed, token);
                        }

                        ExecuteOnCoffeeFileReceivedDelegate(OnReceived, existed, token);
                    }
                    else
                    {
                        if (policy != NavigatePolicy.FULL_REFRESH)
                        {
                            var cachedFile = mFs.Get(child);
                            if (cachedFile != null)
                            {
                                // Adding this folder as a further parent lets one registered
                                // object sit under several folders, for example a category node
                                // and a physical folder, without being read from the device again.
                                cachedFile.AddParent(folder.Handle);
                                folder.Add(cachedFile);
                                if (cachedFile.BasicProperties.Thumbnail == null)
                                {
                                    cachedFile.BasicProperties.Thumbnail = AutoGetThumb(cachedFile, token);
                                }
                                ExecuteOnCoffeeFileReceivedDelegate(OnReceived, cachedFile, token);
                                continue;
                            }
                        }

                        // The list is replaced for each child so every read starts empty. The last
                        // list is disposed in the finally block.
                        properties.Dispose();
                        properties = new MtpPropertyList();

                        // A child whose properties cannot be read is skipped without a callback,
                        // and the method can still return true.
                        if (mDevice.GetObjectPropertyList(child, 1, properties, token))
                        {
                            var basic = GetBasicProperties(properties);
                            var newFile = new CoffeeFile(folder, child, basic);

                            folder.Add(newFile);

                            mFs.Add(newFile, false);

                            // A thumbnail delivered in the property list is written to the cache.
                            // Without one, AutoGetThumb tries the cache and then the device.
                            if (newFile.BasicProperties.Thumbnail == null ||
                                newFile.BasicProperties.Thumbnail.Length == 0)
                            {
                                newFile.BasicProperties.Thumbnail = AutoGetThumb(newFile, token);
                            }
                            else
                            {
                                StoreThumb(newFile, newFile.BasicProperties.Thumbnail);
                            }

                            ExecuteOnCoffeeFileReceivedDelegate(OnReceived, newFile, token);
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // On an exception, the finally block still disposes the lists, sends the null end
                // marker and releases the monitor.
                Logger.Instance.Error("CoffeeStorage:NavigateFolder", folder.BasicProperties.Name + ":" + folder.Handle + " : " + e.Message);
                return false;
            }
            finally
            {
                if (handles != null)
                {
                    handles.Dispose();
                }

                if (properties != null)
                {
                    properties.Dispose();
                }

                if (folderProps != null)
                {
                    folderProps.Dispose();
                }

                ExecuteOnCoffeeFileReceivedDelegate(OnReceived, null, token);

                EndTransaction();
            }
        }

        /// <summary>
        /// Tries the local cache first, and for non-folders returns a hit there before any category
        /// check. Example: a picture file with no cached copy falls through both category checks,
        /// is fetched from the device, and is stored in the cache. A picture-category folder is
        /// fetched from the device but never stored, so it is fetched again on each request.
        /// </summary>
        private byte[] AutoGetThumb(CoffeeFile file, CancellationToken token)
        {
            byte[] thumb = GetLocalThumb(file);
            if (thumb != null && thumb.Length != 0)
            {
                if(file.BasicProperties.IsFolder == false)
                {
                    return thumb;
                }
            }

            // Folders get a thumbnail only in the picture category. In that category a folder
            // always skips the local cache hit and goes to the device.
            if (file.BasicProperties.IsFolder == true &&
                file.CategoryID != (uint)CoffeeFileCategory.PITCTURE)
            {
                return null;
            }
            // Items in the audio, document and compressed categories never get a thumbnail,
            // whether from the cache or the device.
            if (file.CategoryID == (uint)CoffeeFileCategory.AUDIO
                || file.CategoryID == (uint)CoffeeFileCategory.DOCUMENT
                || file.CategoryID == (uint)CoffeeFileCategory.COMPRESS)
            {
                return null;
            }
            // Returning null here leaves the file's Thumbnail null, so the next navigation retries
            // the fetch.
            if (token.IsCancellationRequested)
            {
                return null;
            }

            thumb = GetThumb(file.Handle, token);
            if (thumb != null)
            {
                if(file.BasicProperties.IsFolder == false)
                {
                    StoreThumb(file, thumb);
                }                
            }

            return thumb;
        }

        /// <summary>
        /// Both a missing cache manager and a cache exception give null, which AutoGetThumb treats
        /// the same as an empty result.
        /// </summary>
        private byte[] GetLocalThumb(CoffeeFile f)
        {
            try
            {
                if (mCacheMgr == null)
                {
                    return null;
                }

                return mCacheMgr.GetThumbnail(f);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeDevice:GetLocalThumb", e.Message);
                return null;
            }
        }

        /// <summary>
        /// This does nothing before OpenAsync or for a null thumbnail. Cache errors are logged and
        /// never reach the navigation that called it.
        /// </summary>
        private void StoreThumb(CoffeeFile f, byte[] thumb)
        {
            try
            {
                if (mCacheMgr == null || thumb == null)
                {
                    return;
                }

                mCacheMgr.StoreThumbnail(f, thumb);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeDevice:StoreThumb", e.Message);
            }
        }

        /// <summary>
        /// Follows the same pattern as StoreThumb: nothing happens before OpenAsync, and errors are
        /// only logged.
        /// </summary>
        private void DeleteThumb(CoffeeFile f)
        {
            try
            {
                if (mCacheMgr == null)
                {
                    return;
                }

                mCacheMgr.DeleteThumbnail(f);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeDevice:StoreThumb", e.Message);
            }
        }

        /// <summary>
        /// Looks up the handle in the registered tree, which holds whatever navigation, sends and
        /// notifications have added. A handle not yet seen gives whatever mFs returns for unknown
        /// handles; OnFileAdded treats that as null.
        /// </summary>
        public CoffeeFile Get(uint handle)
        {
            return mFs.Get(handle);
        }

        /// <summary>
        /// Runs the single-file save under the caller's token. A folder argument gives false.
        /// </summary>
        public Task<bool> SaveFileAsync(CoffeeFile file, string saved, IFileTransfer cb, CancellationToken token)
        {
            return Task.Run(() =>
            {
                return SaveFile(file, saved, cb, token);
            });
        }

        public Task<bool> SaveFilesAsync(List<CoffeeFile> files, string saved, IFileTransfer cb, CancellationToken token)
        {
            return Task.Run(() =>
            {
                return SaveFiles(files, saved, cb, token);
            });
        }

        /// <summary>
        /// The whole list is saved under one monitor entry. Each name is checked against the target
        /// folder first. Folders are created locally and saved recursively, and files are written
        /// to saved plus a backslash plus the name. A failed item marks the result false but the
        /// loop goes on. A cancellation here returns false, while SaveFolder returns true on
        /// cancel.
        /// </summary>
        private bool SaveFiles(List<CoffeeFile> files, string saved, IFileTransfer cb, CancellationToken token)
        {
            if (!BeginTranscation(token))
            {
                return false;
            }

            bool bRes = true;
            try
            {
                foreach (var file in files)
                {
                    if (token.IsCancellationRequested)
                    {
                        return false;
                    }

                    // Example: a device name of "..\x" resolves outside saved, so it is logged,
                    // counted as a failure and skipped.
                    if (!IsInsideFolder(saved, file.BasicProperties.Name))
                    {
                        Logger.Instance.Error("CoffeeStorage:SaveFile", file.Handle + ":" + file.BasicProperties.Name + " invalid name");
                        bRes = false;
                        continue;
                    }

                    if (file.BasicProperties.IsFolder)
                    {
                        // A null result from CreateFolder counts as a failure, and that folder's
                        // children are not saved.
                        var folder = FileTool.CreateFolder(saved, file.BasicProperties.Name);

                        if (folder != null)
                        {
                            if (!SaveFolder(file, folder.FullName, cb, token))
                            {
                                bRes = false;
                            }
                        }
                        else
                        {
                            bRes = false;
                        }
                    }
                    else
                    {
                        if (!SaveSingleFile(file, saved + "\\" + file.BasicProperties.Name, cb, token))
                        {
                            bRes = false;
                        }
                    }
                }

                return bRes;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:SaveFile", e.Message);
                bRes = false;
            }
            finally
            {
                EndTransaction();
            }

            // Reached only after the catch block, because the try block returns directly.
            return bRes;
        }

        /// <summary>
        /// Returns true when every child was saved, false when one failed; a cancel returns true.
        /// </summary>
        private bool SaveFolder(CoffeeFile folder, string saved, IFileTransfer cb, CancellationToken token)
        {
            if (folder.BasicProperties.IsFolder == false)
            {
                return false;
            }

            bool bRes = true;
            try
            {
                folder.SetSaveParameter(saved);

                // Only children already loaded into the in-memory tree are saved. Nothing here
                // asks the device for children, so a folder that was never navigated is saved with
                // whatever it holds.
                foreach (var file in folder.Children)
                {
                    if (token.IsCancellationRequested)
                    {
                        return true;
                    }

                    if (!IsInsideFolder(saved, file.BasicProperties.Name))
                    {
                        Logger.Instance.Error("CoffeeStorage:SaveFile", file.Handle + ":" + file.BasicProperties.Name + " invalid name");
                        bRes = false;
                        continue;
                    }

                    if (file.BasicProperties.IsFolder == false)
                    {
                        if (!SaveSingleFile(file, saved + "\\" + file.BasicProperties.Name, cb, token))
                        {
                            bRes = false;
                        }
                    }
                    else
                    {
                        var subFolder = FileTool.CreateFolder(saved, file.BasicProperties.Name);
                        if (subFolder == null || !SaveFolder(file, subFolder.FullName, cb, token))
                        {
                            bRes = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:SaveFile", e.Message);
                bRes = false;
            }
            finally
            {
            }

            return bRes;
        }

        /// <summary>
        /// Example: folder "C:\out" and name "a.txt" give the base "C:\out\" and the full path
        /// "C:\out\a.txt", which is longer and carries the prefix, so the result is true. The name
        /// "..\b" gives "C:\b", which fails the prefix test. An empty name gives "C:\out\", which
        /// is not longer. Any GetFullPath exception, such as one caused by illegal characters,
        /// gives false. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string name)
        {
            try
            {
                string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(folder + "\\" + name);
                return full.Length > baseFull.Length && full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs inside the caller's transaction and does not enter the monitor itself. It differs
        /// from SaveFile in that a failed GetObject is not reported to cb here; it only shows in
        /// the return value.
        /// </summary>
        private bool SaveSingleFile(CoffeeFile file, string saved, IFileTransfer cb, CancellationToken token)
        {
            if (file.BasicProperties.IsFolder)
            {
                return false;
            }

            bool bRes = false;
            try
            {
                DataProgress progress = new DataProgress();
                // A progress record with Cancled set is what both save paths hand to cb to report
                // a transfer that did not happen.
                progress.Cancled = true;

                if (file.SetSaveParameter(saved, cb, token) == false)
                {
                    cb.OnFileTransfered(new TransferRecord(file, TransferDirect.RECEIVE), progress);
                    Logger.Instance.Error("CoffeeStorage:SaveFile", "SaveFile failed");
                    return false;
                }
                // For an empty file, the writer gets a single default progress so the consumer
                // sees completion, and the device is never asked for data.
                if (file.BasicProperties.Size < 1)
                {
                    file.Writer.OnDataReceived(new DataProgress());
                    return true;
                } 
                bRes = mDevice.GetObject(file.Handle, file.Writer, token);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:SaveFile", e.Message);
                bRes = false;
            }
            finally
            {
            }

            return bRes;
        }

        /// <summary>
        /// Does the same work as SaveSingleFile under its own monitor entry, and also reports a
        /// failed GetObject to cb. The folder check sits outside the try block, so it releases the
        /// monitor itself before returning.
        /// </summary>
        private bool SaveFile(CoffeeFile file, string saved, IFileTransfer cb, CancellationToken token)
        {
            if (!BeginTranscation(token))
            {
                return false;
            }

            if (file.BasicProperties.IsFolder)
            {
                EndTransaction();
                return false;
            }

            bool bRes = false;
            try
            {
                DataProgress progress = new DataProgress();
                progress.Cancled = true;

                if (file.SetSaveParameter(saved, cb, token) == false)
                {
                    cb.OnFileTransfered(new TransferRecord(file, TransferDirect.RECEIVE), progress);
                    Logger.Instance.Error("CoffeeStorage:SaveFile", "SaveFile failed");
                    return false;
                }

                if (file.BasicProperties.Size < 1)
                {
                    file.Writer.OnDataReceived(new DataProgress());
                    return true;
                }

                bRes = mDevice.GetObject(file.Handle, file.Writer, token);

                if (!bRes)
                {
                    cb.OnFileTransfered(new TransferRecord(file, TransferDirect.RECEIVE), progress);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:SaveFile", e.Message);
                bRes = false;
            }
            finally
            {
                EndTransaction();
            }

            return bRes;
        }

        /// <summary>
        /// Runs the send batch under the caller's token.
        /// </summary>
        public Task<bool> SendFilesAsync(CoffeeFile parent, IReadOnlyList<PhysicalFile> files, IFileTransfer cb, CancellationToken token)
        {
            return Task.Run(() =>
            {
                return SendFiles(parent, files, cb, token);
            });
        }

        /// <summary>
        /// Uses CancellationToken.None for the device call itself.
        /// </summary>
        public Task<bool> CancelTransactionAsync()
        {
            return Task.Run(() =>
            {
                return CancelTransaction(CancellationToken.None);
            });
        }

        /// <summary>
        /// Does not enter the monitor, so it is not held up behind the operation that currently
        /// holds it. It returns true unconditionally, whatever the device call does.
        /// </summary>
        public bool CancelTransaction(CancellationToken token)
        {
            mDevice.CancelTransaction(token);
            return true;
        }

        /// <summary>
        /// Enters and leaves the monitor at once, so it returns only when the monitor can be
        /// acquired. With CancellationToken.None, a false result comes from Enter failing within
        /// TIME_OUT.
        /// </summary>
        public bool WaitCurrentOperationDone()
        {
            if (!BeginTranscation(CancellationToken.None))
            {
                return false;
            }

            EndTransaction();

            return true;
        }

        /// <summary>
        /// Sends the whole batch under one monitor entry. Plain files go through SendFile and
        /// directories through SendFolder. A failed item marks the result false and the loop
        /// continues, while a cancellation returns true with the batch partly sent.
        /// </summary>
        private bool SendFiles(CoffeeFile parent, IReadOnlyList<PhysicalFile> files, IFileTransfer cb, CancellationToken token)
        {
            if (!BeginTranscation(token))
            {
                return false;
            }

            try
            {
                bool bRes = true;

                foreach (var file in files)
                {
                    if (token.IsCancellationRequested)
                    {
                        return true;
                    }

                    if (!file.IsFolder)
                    {
                        if (!SendFile(parent, file.Path, cb, token))
                        {
                            bRes = false;
                        }
                    }
                    else
                    {
                        if (!SendFolder(parent, file.Path, cb, token))
                        {
                            bRes = false;
                        }
                    }
                }

                return bRes;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:SendFile", e.Message);
                return false;
            }
            finally
            {
                EndTransaction();
            }
        }

        /// <summary>
        /// Creates a folder object on the device from a property list of zero size, then registers
        /// it in mFs. It sends the directory's files first and its subdirectories after, recursing
        /// into each. A cancellation returns true, and a failed child marks false without stopping
        /// the rest. Once created, the device folder remains even if children fail.
        /// </summary>
        private bool SendFolder(CoffeeFile parent, string item, IFileTransfer cb, CancellationToken token)
        {
            MtpPropertyList properties = null;
            try
            {
                DirectoryInfo folder = FileTool.OpenFolder(item);
                if (folder == null)
                {
                    return false;
                }

                properties = new MtpPropertyList();
                // Example: the path "C:\docs\trip" gives the folder name "trip".
                properties.AddNameProperty(Path.GetFileName(item));
                properties.AddFileTypeProperty(MtpFileType.FOLDER);

                uint sentObjectID = 0;
                uint parentSent = 0;
                uint categorySent = 0;
                uint storageSent = 0;
                bool bRes = true;
                int errCode = 0;

                if (mDevice.SendObjectPropList(0, 0, 0, properties, token, out sentObjectID, out storageSent, out parentSent, out categorySent, out errCode) == false)
                {
                    return false;
                }
                CoffeeFile sentFolder = new CoffeeFile(storageSent, categorySent, parentSent, sentObjectID, item, true);
                // No transfer callback is handed to the folder object; cb is used only for the
                // files inside it.
                sentFolder.SetSendParameter(null, token);
                mFs.Add(sentFolder, categorySent);

                foreach (var child in folder.GetFiles())
                {
                    if (token.IsCancellationRequested)
                    {
                        return true;
                    }

                    if (!SendFile(sentFolder, child.FullName, cb, token))
                    {
                        bRes = false;
                    }
                }

                foreach (var child in folder.GetDirectories())
                {
                    if (token.IsCancellationRequested)
                    {
                        return true;
                    }

                    if (!SendFolder(sentFolder, child.FullName, cb, token))
                    {
                        bRes = false;
                    }
                }

                return bRes;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:SendFile", e.Message);
                return false;
            }
            finally
            {
                if (properties != null)
                {
                    properties.Dispose();
                }
            }
        }

        /// <summary>
        /// Opens the local file and announces its name, MIME type and length to the device. It
        /// builds a CoffeeFile from the returned IDs, prepares the reader and sends the data. It
        /// registers the file, rereads its properties to pick up the device's name, date and
        /// thumbnail, and finally refreshes the thumbnail. Failures before the data transfer report
        /// a cancelled record to cb, but a failed SendObject only returns false.
        /// </summary>
        private bool SendFile(CoffeeFile parent, string item, IFileTransfer cb, CancellationToken token)
        {
            try
            {
                System.IO.FileInfo info = FileTool.OpenFile(item);
                DataProgress record = new DataProgress();
                if (info == null)
                {
                    return false;
                }

                MtpPropertyList properties = new MtpPropertyList();

                properties.AddNameProperty(Path.GetFileName(info.Name));
                properties.AddMimeTypeProperty(FileTool.GetMimeTypeByName(info.Name));

                uint sentObjectHandle = 0;
                uint parentHandle = 0;
                uint categoryID = 0;
                uint storageID = 0;
                // Handles 0 let the device pick the storage and parent. It returns the new
                // object's handle, storage, parent and category through the out parameters.
                if (mDevice.SendObjectPropList(0, 0, (ulong)info.Length, properties, token, out sentObjectHandle, out storageID, out parentHandle, out categoryID, out record.ErrrCode) == false)
                {
                    record.Cancled = true;
                    cb.OnFileTransfered(new TransferRecord(null, TransferDirect.SEND), record);
                    Logger.Instance.Error("CoffeeStorage:SendFile", "SendObjectPropList failed");
                    return false;
                }

                CoffeeFile sentFile = new  CoffeeFile(storageID, categoryID, parentHandle, sentObjectHandle, item, false);
                if (sentFile.SetSendParameter(cb, token) == false)
                {
                    record.Cancled = true;
                    cb.OnFileTransfered(new TransferRecord(sentFile, TransferDirect.SEND), record);
                    Logger.Instance.Error("CoffeeStorage:SendFile", "SetSendParameter failed");
                    return false;
                }

                // The data goes under the parent handle that the device just returned, not under
                // the parent argument.
                if (mDevice.SendObject(parentHandle, sentFile.Reader, token) == false)
                {
                    return false;
                }

                // Registration happens only after the data has been sent, so a failed transfer
                // leaves no mFs entry.
                mFs.Add(sentFile, categoryID);

                MtpPropertyList propList = new MtpPropertyList();
                // If this reread fails it is tolerated: the file keeps the properties it was built
                // with and the send still counts as successful.
                if (mDevice.GetObjectPropertyList(sentObjectHandle, 1, propList, token))
                {
                    var basic = GetBasicProperties(propList);
                    sentFile.BasicProperties.Thumbnail = basic.Thumbnail;
                    sentFile.BasicProperties.Name = basic.Name;
                    sentFile.BasicProperties.DateCreated = basic.DateCreated;
                    sentFile.BasicProperties.Duration = basic.Duration;
                    sentFile.BasicProperties.IsFolder = false;
                    sentFile.BasicProperties.ChildNum = 0;
                    sentFile.BasicProperties.ChildNum_No_Cate = 0;
                }

                // This replaces the thumbnail taken from the property list. For a non-folder the
                // cache is tried first, then the device when the category allows it.
                sentFile.BasicProperties.Thumbnail = AutoGetThumb(sentFile, token);

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:SendFile", e.Message);
                return false;
            }
        }

        /// <summary>
        /// A folder is any object whose format is ASSOCIATION. DateCreated prefers the modification
        /// date and falls back to the creation date. When the chosen string matches
        /// PrimitiveTypeCdec.FORMAT_DATETIME, it is rewritten in year/month/day
        /// hours:minutes:seconds form. Otherwise the device string is kept unchanged, and a null
        /// string simply fails the parse.
        /// </summary>
        private CoffeeFileBasicProperties GetBasicProperties(MtpPropertyList propList)
        {
            var file = MtpBasicProperties.Parse(propList);

            CoffeeFileBasicProperties basic = new CoffeeFileBasicProperties();
            basic.Name = file.Name;
            basic.Size = file.ObjectSize;
            basic.IsFolder = (file.ObjectFormatCode == MtpObjectFormat.ASSOCIATION);
            basic.Thumbnail = file.Thumbnail;
            basic.ChildNum = (int)file.ChildNum;
            basic.MimeType = file.MimeType;
            basic.Duration = file.Duration;
            basic.ChildNum_No_Cate = (int)file.ChildNum_No_Cate;
            basic.StorageID = file.StorageID;

            if (!String.IsNullOrEmpty(file.DateModified))
            {
                basic.DateCreated = file.DateModified;
            }
            else if (!String.IsNullOrEmpty(file.DateCreated))
            {
                basic.DateCreated = file.DateCreated;
            }

            DateTime date = new DateTime();
            if (DateTime.TryParseExact(basic.DateCreated, PrimitiveTypeCdec.FORMAT_DATETIME, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                basic.DateCreated = date.ToString("yyyy/MM/dd HH:mm:ss");
            }

            return basic;
        }

        /// <summary>
        /// Runs the batch delete under the caller's token.
        /// </summary>
        public Task<bool> DeleteFilesAsync(List<CoffeeFile> files, CancellationToken token)
        {
            return Task.Run(() =>
            {
                return DeleteFiles(files, token);
            });
        }

        /// <summary>
        /// Deletes the whole list under one monitor entry. Each success removes the file from mFs
        /// and its cached thumbnail, and each failure is logged while the loop continues. A
        /// cancellation returns false, but deletions already made stay done.
        /// </summary>
        private bool DeleteFiles(List<CoffeeFile> files, CancellationToken token)
        {
            if (!BeginTranscation(token))
            {
                return false;
            }

            bool bRes = true;
            try
            {
                foreach (var file in files)
                {
                    if (token.IsCancellationRequested)
                    {
                        return false;
                    }

                    // This passes 0 as the first argument, where DeleteFile passes the file's
                    // CategoryID.
                    if (!mDevice.DeleteObject(0, file.Handle, token))
                    {
                        Logger.Instance.Error("CoffeeStorage:DeleteFiles",
                            file.Handle + ":" + file.BasicProperties.Name + " delete failed.");
                        bRes = false;
                    }
                    else
                    {
                        mFs.Delete(file);
                        DeleteThumb(file);
                    }
                }

                return bRes;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:DeleteFiles", e.Message);
                bRes = false;
            }
            finally
            {
                EndTransaction();
            }

            return bRes;
        }

        public Task<bool> DeleteFileAsync(CoffeeFile file, CancellationToken token)
        {
            return Task.Run(() =>
            {
                return DeleteFile(file, token);
            });
        }

        /// <summary>
        /// Local state is removed only after the device confirms the delete, so a failed call
        /// leaves mFs and the cache untouched.
        /// </summary>
        private bool DeleteFile(CoffeeFile f, CancellationToken token)
        {
            if (!BeginTranscation(token))
            {
                return false;
            }

            bool bRes = false;
            try
            {
                if (!mDevice.DeleteObject(f.CategoryID, f.Handle, token))
                {
                    Logger.Instance.Error("CoffeeStorage:DeleteFile",
                        f.Handle + ":" + f.BasicProperties.Name + " delete failed.");
                }
                else
                {
                    mFs.Delete(f);
                    DeleteThumb(f);
                    bRes = true;
                }

                return bRes;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:DeleteFile", e.Message);
                bRes = false;
            }
            finally
            {
                EndTransaction();
            }

            return bRes;
        }

        /// <summary>
        /// Reads the new object's properties under the monitor, registers it in mFs and fetches its
        /// thumbnail before linking it into the tree. It returns true even when the parent is not
        /// loaded, so OnFileAdded can still notify handlers about the registered file.
        /// </summary>
        private bool PreviewFile(uint handle, uint parent, uint category, uint storageID, CancellationToken token)
        {
            if (!BeginTranscation(token))
            {
                return false;
            }

            bool bRes = false;

            try
            {
                Logger.Instance.Error("CoffeeDevice:PreviewFile", string.Format("{0}:{1}:{2}:{3} file added", handle, parent, category, storageID));
                var properties = new MtpPropertyList();

                // A failed property read returns false before anything is registered, so
                // OnFileAdded notifies no handlers.
                if (!mDevice.GetObjectPropertyList(handle, 1, properties, token))
                {
                    Logger.Instance.Error("CoffeeDevice:PreviewFile", "get object props failed");
                    return false;
                }

                var basic = GetBasicProperties(properties);
                var file = new CoffeeFile(storageID, category, parent, handle, basic);
                mFs.Add(file, category);
                file.BasicProperties.Thumbnail = AutoGetThumb(file, token);

                var parentFolder = mFs.Get(parent);
                if (parentFolder == null)
                {
                    Logger.Instance.Error("CoffeeDevice:PreviewFile", "parent folder not loaded");
                    return true;
                }

                // A new item in the picture category whose parent folder is not yet linked to
                // that category hooks the parent under the category node and the category under
                // the parent. The file is not added to the parent on this path, only registered in
                // mFs above.
                if (category == (uint)CoffeeFileCategory.PITCTURE && parentFolder.Parent(category) == false)
                {
                    var cateFolder = mFs.Get(category);
                    cateFolder.Add(parentFolder);
                    parentFolder.Add(cateFolder);
                }
                else
                {
                    parentFolder.Add(file);
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:SaveFile", e.Message);
                bRes = false;
            }
            finally
            {
                EndTransaction();
            }

            return bRes;
        }

        /// <summary>
        /// A handle already in mFs is ignored. Otherwise PreviewFile runs in the background with
        /// CancellationToken.None, so Close cannot stop it and only the monitor timeout limits its
        /// wait. The file is looked up again after PreviewFile succeeds, and each non-null handler
        /// is called; one handler's exception is logged and does not stop the others.
        /// </summary>
        public void OnFileAdded(uint handle, uint parent, uint category, uint storageID)
        {
            Logger.Instance.Error("CoffeeDevice:OnFileAdded", string.Format("{0} file added", handle));

            if (mFs.Get(handle) != null)
            {
                Logger.Instance.Error("CoffeeDevice:OnFileAdded", string.Format("{0} file already existed", handle));
                return;
            }

            Task.Run(() =>
            {
                if (PreviewFile(handle, parent, category, storageID, CancellationToken.None))
                {
                    var file = mFs.Get(handle);
                    if (file != null)
                    {
                        foreach (var handler in mFileChangedHandlerList)
                        {
                            if (handler != null)
                            {
                                try
                                {
                                    handler.OnFileAdded(file);
                                }catch(Exception e)
                                {
                                    Logger.Instance.Error("CoffeeStorage:OnFileAdded", e.Message);
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Handlers are notified synchronously on the calling thread, and only for handles already
        /// registered. This method does not remove the file from mFs or the thumbnail cache, and it
        /// does not enter the monitor.
        /// </summary>
        public void OnFileDeleted(uint handle)
        {
            try
            {
                Logger.Instance.Error("CoffeeDevice:PreviewFile", string.Format("{0} file deleted", handle));
                var file = mFs.Get(handle);
                if (file != null)
                {
                    foreach (var handler in mFileChangedHandlerList)
                    {
                        if (handler != null)
                        {
                            try
                            {
                                handler.OnFileDeleted(file);
                            }
                            catch (Exception e)
                            {
                                Logger.Instance.Error("CoffeeStorage:OnFileAdded", e.Message);
                            }
                        }
                    }
                }
            }catch(Exception e)
            {
                Logger.Instance.Error("CoffeeStorage:OnFileDeleted", e.Message);
            }
        }
    }
}
