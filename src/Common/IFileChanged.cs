/*
 * Callback contract for file entries added under a parent, or deleted by handle.
 */
using BelsaNex.Common;
using BelsaNex.Mtp;
namespace BelsaNex.Common
{
    public interface IFileChanged
    {
        void OnFileAdded(uint handle,uint parent,uint category,uint storageID);
        void OnFileDeleted(uint handle);
    }
}
