/*
 * Opens a link to the device at the given host and port, prints each physical storage's free and
 * total space and each category's file count, lists the root of the first storage and downloads
 * that root's files into the given local folder. Every async call is waited on with Wait or
 * Result, so the steps run strictly in order on the main thread. Download progress reaches
 * OnFileTransfered through the Program instance itself. The exit code is 2 for a wrong argument
 * count, 1 when the link fails or a file fails, and 0 otherwise.
 */
using BelsaNex.Common;
using BelsaNex.Storage;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Browse
{
    /// <summary>
    /// The library's usual path: open the link, list storages, categories and the phone memory's
    /// root, download the root's files, close.
    /// </summary>
    class Program : IFileTransfer
    {
        public void OnFileTransfered(TransferRecord record, DataProgress progress)
        {
            // The text " canceled" is added only when the progress marks the transfer as
            // cancelled.
            Console.WriteLine("  {0}: {1}/{2}{3}", record.File.BasicProperties.Name, progress.Transfered, progress.Count, progress.Cancled ? " canceled" : "");
        }

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Browse.exe <host> <port> <download-folder>");
                return 2;
            }
            CoffeeDevice device = new CoffeeDevice();
            if (!device.OpenAsync(args[0], args[1], 1, false, null, null, "browse-example").Result)
            {
                Console.Error.WriteLine("can't open the link to " + args[0] + ":" + args[1]);
                return 1;
            }
            foreach (CoffeeStorage storage in device.GetPhysicalStorages())
            {
                Console.WriteLine("storage {0}: {1} free of {2}", storage.Name, storage.Free, storage.Total);
            }
            device.NavigateCategoriesAsync((file, token) =>
            {
                // The listing ends with one call whose file is null, and this check skips that
                // call.
                if (file != null)
                {
                    Console.WriteLine("category {0}: {1} files", (CoffeeFileCategory)file.Handle, file.BasicProperties.ChildNum);
                }
            }).Wait();

            // Only the first storage that is returned gets listed and downloaded, so this step
            // needs at least one storage.
            CoffeeFile root = device.GetPhysicalStorages()[0].Root;
            List<CoffeeFile> files = new List<CoffeeFile>();
            device.NavigateFolderAsync(root, (file, token) =>
            {
                if (file != null)
                {
                    Console.WriteLine("{0,-24} {1,10} {2} {3}", file.BasicProperties.Name, file.BasicProperties.IsFolder ? "<folder>" : file.BasicProperties.Size.ToString(), file.BasicProperties.DateCreated, file.BasicProperties.MimeType);
                    // Folders are only printed and are not downloaded, so subfolders are not
                    // visited.
                    if (!file.BasicProperties.IsFolder)
                    {
                        files.Add(file);
                    }
                }
            }, CoffeeDevice.NavigatePolicy.NONE, CancellationToken.None).Wait();

            Console.WriteLine("downloading {0} files to {1}", files.Count, args[2]);
            // Main is static, so a fresh Program is created to act as the progress receiver.
            bool bRes = device.SaveFilesAsync(files, args[2], new Program(), CancellationToken.None).Result;
            Console.WriteLine(bRes ? "done" : "some files failed");
            device.Close();
            return bRes ? 0 : 1;
        }
    }
}
