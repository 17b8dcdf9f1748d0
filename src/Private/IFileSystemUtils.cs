/*
 * Declares file and folder helpers: copy, move, existence checks and folder creation, plus async
 * helpers that retry deletion, wait for a file handle or back up a file. Several of them return
 * bool, so callers get success as a value.
 */
#region Imports

using System;
using System.Threading.Tasks;

#endregion

namespace DatabaseMaintenance.Private
{
    internal interface IFileSystemUtils
    {
        /// <summary>
        /// maxAttempts and interval are supplied by the caller.
        /// </summary>
        Task<bool> TryDeleteFileAsync(string filePath, int maxAttempts, TimeSpan interval);

        void CopyFile(string sourceFilePath, string destinationFilePath);
        void MoveFile(string sourceFilePath, string destinationFilePath);

        bool FileExists(string filePath);

        /// <param name="destinationFilePath">Destination file path. If the file exists, it will be overwritten.</param>
        Task<bool> BackupFileAsync(string sourceFilePath, string destinationFilePath);

        Task<bool> WaitForFileHandleAsync(string filePath, TimeSpan timeout);

        bool EnsureFolderExists(string folderPath);
    }
}
