/*
 * Wraps file and folder operations used around database maintenance. Most methods catch non-fatal
 * exceptions, log them and report failure by returning false or by returning normally. The async
 * methods poll with fixed delays, either for a number of attempts or until a timeout.
 */
using Axis.Core.Logging;
using Axis.Core.Threading;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace DatabaseMaintenance.Private
{
	internal class FileSystemUtils : IFileSystemUtils
	{
		/// <summary>
		/// Waits interval after each failed attempt, including the last one. With maxAttempts of 0 or
		/// less, nothing is tried and the method returns false.
		/// </summary>
		public async Task<bool> TryDeleteFileAsync(string filePath, int maxAttempts, TimeSpan interval)
		{
			Log.Info($"Deleting file {filePath}");
			// With maxAttempts 3 and a one-second interval, a file that stays locked is tried
			// three times, about three seconds pass and the method returns false. File.Delete does
			// not throw for a missing file, so a missing file counts as deleted.
			for (var i = 0; i < maxAttempts; i++)
			{
				try
				{
					File.Delete(filePath);
					Log.Info($"{filePath} deleted");
					return true;
				}
				catch (Exception ex) when (ex.IsNotFatal())
				{
					Log.Info($"Could not deleted file {filePath}: {ex.Message}");
					await Task.Delay(interval);
				}
			}

			Log.Error($"{filePath} could not be deleted");
			return false;
		}

		/// <summary>
		/// The old destination is removed first because File.Copy without the overwrite flag throws
		/// when the destination exists. Exceptions here are not caught.
		/// </summary>
		public void CopyFile(string sourceFilePath, string destinationFilePath)
		{
			if (File.Exists(destinationFilePath))
			{
				Log.Info($"Deleting old destination file {destinationFilePath}");
				File.Delete(destinationFilePath);
			}

			Log.Info($"Copying {sourceFilePath} to {destinationFilePath}");
			File.Copy(sourceFilePath, destinationFilePath);
		}

		/// <summary>
		/// A missing source makes this do nothing. The destination is deleted first because
		/// File.Move throws when it exists. A failure is only logged, so callers cannot tell
		/// whether the move happened.
		/// </summary>
		public void MoveFile(string sourceFilePath, string destinationFilePath)
		{
			if (File.Exists(sourceFilePath))
			{
				try
				{
					File.Delete(destinationFilePath);
					File.Move(sourceFilePath, destinationFilePath);
				}
				catch (Exception e) when (e.IsNotFatal())
				{
					Log.Warn($"Could not move {sourceFilePath}: {e.Message}");
				}
			}
		}

		public bool FileExists(string filePath)
		{
			// Invalid characters are caught here, so File.Exists is only called on paths that pass
			// this check.
			if (string.IsNullOrWhiteSpace(filePath)
				|| filePath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
			{
				Log.Warn($"File path \"{filePath}\" is invalid.");
				return false;
			}

			if (!File.Exists(filePath))
			{
				Log.Warn($"File file \"{filePath}\" does not exist.");
				return false;
			}
			return true;
		}

		public async Task<bool> BackupFileAsync(string sourceFilePath, string destinationFilePath)
		{
			Axis.Core.Contracts.Asserter.Requires(File.Exists(sourceFilePath), "Database file does not exist!");

			Log.Info($"Creating backup file {sourceFilePath}");
			try
			{
				// Any non-fatal exception from the copy, including a failed delete of the old
				// destination, is turned into false.
				await LongRunningTask.Run(() => CopyFile(sourceFilePath, destinationFilePath));
				return true;
			}
			catch (Exception ex) when (ex.IsNotFatal())
			{
				Log.Warn($"Backup file creation failed: {ex}");
				return false;
			}
		}

		/// <summary>
		/// Opening with FileShare.None succeeds only when no other handle is open. The stream is
		/// disposed at once, so the lock is not held after returning. A timeout of zero returns
		/// false without trying. A five-second timeout gives about five tries, one second apart.
		/// </summary>
		public async Task<bool> WaitForFileHandleAsync(string filePath, TimeSpan timeout)
		{
			var sw = Stopwatch.StartNew();
			while (sw.Elapsed < timeout)
			{
				try
				{
					using var fileStream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
					Log.Debug("Got exclusive lock on file '{0}'.", filePath);
					return true;
				}
				catch (Exception ex) when (ex.IsNotFatal())
				{
					Log.Info($"{ex.Message}");
				}

				Log.Debug("Waiting for exclusive lock on file '{0}'.", filePath);
				await Task.Delay(TimeSpan.FromSeconds(1));
			}

			Log.Warn($"Could not retrieve exclusive lock on file {Path.GetFileName(filePath)} within timeout.");
			return false;
		}

		/// <summary>
		/// A folder that already exists returns true. A creation error returns false.
		/// </summary>
		public bool EnsureFolderExists(string folderPath)
		{
			try
			{
				if (!Directory.Exists(folderPath))
				{
					Directory.CreateDirectory(folderPath);
				}
				return true;
			}
			catch (Exception ex) when (ex.IsNotFatal())
			{
				Log.Warn($"Cannot create folder '{folderPath}', {ex}");
				return false;
			}
		}
	}
}
