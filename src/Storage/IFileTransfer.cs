using BelsaNex.Common;

namespace BelsaNex.Storage
{
    /// <summary>
    /// Receives the progress of each chunk of a download or an upload.
    /// </summary>
    public interface IFileTransfer
    {
        void OnFileTransfered(TransferRecord record, DataProgress progress);
    }
}
