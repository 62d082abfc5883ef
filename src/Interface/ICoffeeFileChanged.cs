using BelsaNex.Storage;
using System.Threading;

namespace BelsaNex.Interface
{
    /// <summary>
    /// Told of files that appear on or leave the phone; registered with CoffeeDevice.Register.
    /// </summary>
    public interface ICoffeeFileChanged
    {
        void OnFileAdded(CoffeeFile file);
        void OnFileDeleted(CoffeeFile file);
    }

    /// <summary>
    /// Called once per file of a listing, then once with null when the listing ends.
    /// </summary>
    public delegate void OnCoffeeFileReceived(CoffeeFile file, CancellationToken token);
}
