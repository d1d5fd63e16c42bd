/*
 * Finds, checks, opens and moves downloaded episode files across two download roots, each with a
 * "downloads" subfolder: the app's documents folder and an external podcasts directory. A
 * "backups" cache folder holds temporary files. Most lookups build two candidate paths and try
 * them in order: first the location selected in SettingsService, then the other one. This lets a
 * file be found whichever location it was saved under. The external folder is recreated before
 * most operations, and failures to create it are caught and passed to WriteLineIfDebuggerAttached
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Application = Android.App.Application;
using Android.Content;
using Android.Net;
using Android.OS;
using Podcasts.Helpers;
using Podcasts.Models;
using Podcasts.Services;

namespace Podcasts.Droid.Services
{
	public class DroidFilesService : IFilesService
	{
		const string SUB_FOLDER_NAME = "downloads";
		const string CACHE_FOLDER_NAME = "backups";

		/// <summary>
		/// Creates the documents download folder, the cache backups folder and the external
		/// download folder up front.
		/// </summary>
		public DroidFilesService()
		{
			var storagePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
			Directory.CreateDirectory(Path.Combine(storagePath, SUB_FOLDER_NAME));

			var storagePathCache = Application.Context.CacheDir.AbsolutePath;
			Directory.CreateDirectory(Path.Combine(storagePathCache, CACHE_FOLDER_NAME));

			EnsureExternalDirectoryExists();
		}

		/// <summary>
		/// If no external directory is available, GetExternalDirPath returns null and Path.Combine
		/// throws ArgumentNullException. That exception and any creation failure are caught here.
		/// </summary>
		static void EnsureExternalDirectoryExists()
		{
			try
			{
				string storagePath = GetExternalDirPath();
				Directory.CreateDirectory(Path.Combine(storagePath, SUB_FOLDER_NAME));
			}
			catch (Exception ex)
			{
				ex.WriteLineIfDebuggerAttached();
			}
		}

		#region Interface implementation

		/// <summary>
		/// True only when the external storage state is mounted for reading and writing.
		/// </summary>
		public bool CanUseExternalStorage => Android.OS.Environment.MediaMounted.Equals(Android.OS.Environment.ExternalStorageState);

		/// <summary>
		/// If external storage is selected but not mounted, returns false without touching the
		/// disk. Otherwise reports whether the download folder for that location could be created.
		/// </summary>
		public bool EnsureDownloadLocationReachable(DownloadLocation value)
		{
			if (value == DownloadLocation.AppExternalStorage && !CanUseExternalStorage)
			{
				return false;
			}

			try
			{
				// "probe" only serves to build a path; GetDirectoryName strips it, leaving the
				// root/downloads folder that is created.
				Directory.CreateDirectory(Path.GetDirectoryName(GetPotentialLocalPathForFileName("probe", value)));
				return true;
			}
			catch (Exception ex)
			{
				ex.WriteLineIfDebuggerAttached();
				return false;
			}
		}

		public void DeleteExcept(IEnumerable<string> enumerable)
		{
			// A null list is treated as an empty list.
			enumerable ??= new List<string>(0);

			var storagePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), SUB_FOLDER_NAME);
			var avoidPath = GetExternalDirPath();

			EnsureExternalDirectoryExists();
			var files = Directory.GetFiles(storagePath).Union(Directory.GetFiles(avoidPath)).ToArray();
			foreach (var file in files)
			{
				if (enumerable.Any(it => it != null && file.IndexOf(it, StringComparison.Ordinal) >= 0))
				{
					continue;
				}
			}


		}


		/// <summary>
		/// GetLocalPathForFileName returns the path where the file exists, or the selected
		/// location's path if it exists nowhere. If deleting there throws, the other location is
		/// tried, and an exception from that second delete reaches the caller.
		/// </summary>
		public void DeleteLocalFile(string fileName)
		{
			try
			{
				var path = GetLocalPathForFileName(fileName);
				File.Delete(path);
			}
			catch (Exception ex)
			{
				ex.WriteLineIfDebuggerAttached();
				var path = GetPotentialOtherNonDefaultLocalPathForFileName(fileName);
				File.Delete(path);
			}
		}

		/// <summary>
		/// Returns the length of the first candidate that opens for reading. If neither opens,
		/// returns 0, so a missing file and an empty file give the same result.
		/// </summary>
		public long GetFileSize(string localPath)
		{
			EnsureExternalDirectoryExists();
			var pathToTry = new[] { GetPotentialLocalPathForFileName(localPath), GetPotentialOtherNonDefaultLocalPathForFileName(localPath) };
			foreach (var item in pathToTry)
			{
				try
				{
					using var file = File.Open(item, FileMode.Open, FileAccess.Read, FileShare.Read);
					return file.Length;
				}
				catch (Exception ex) { ex.WriteLineIfDebuggerAttached(); }

			}
			return 0L;
		}


		static string GetPotentialLocalPathForFileName(string fileName, DownloadLocation locationToUse)
		{
			if (fileName.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
			{
				return fileName.Replace("file://", "");
			}

			string standardEmulatedPath = null;

			// Any other enum value, or a null external root, falls through to the documents folder
			// below.
			if (locationToUse == DownloadLocation.AppInternalStorage) // standard apps folder storage has priority when Phone (or default) is selected
			{
				standardEmulatedPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
			}
			else if (locationToUse == DownloadLocation.AppExternalStorage)
			{
				standardEmulatedPath = GetExternalDirPath();
				EnsureExternalDirectoryExists();
			}


			if (string.IsNullOrEmpty(standardEmulatedPath))
			{
				standardEmulatedPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
			}

			// For example, documents root "/data/files" and "ep.mp3" give
			// "/data/files/downloads/ep.mp3".
			return Path.Combine(standardEmulatedPath, SUB_FOLDER_NAME, fileName);
		}

		static string GetExternalDirPath()
		{
			// This call can return null entries, one for each storage volume that is not currently
			// available; they are filtered out below.
			Java.IO.File[] externalFileDirectories = Application.Context.GetExternalFilesDirs(Android.OS.Environment.DirectoryPodcasts);

			var pathsInternal = externalFileDirectories.Where(s => s != null).Select(s => s.AbsolutePath).ToArray();
			// IndexOf returns -1 for paths that do not contain "emulated", so those sort first. Of
			// "/storage/emulated/0/..." (index 9) and "/storage/ABCD-1234/..." (index -1), the
			// second is chosen. Returns null when no directory is available.
			var chosenPath = pathsInternal.OrderBy(s => s.IndexOf("emulated", StringComparison.OrdinalIgnoreCase))
			.FirstOrDefault();
			return chosenPath;
		}

		string GetPotentialLocalPathForFileName(string fileName)
		{
			return GetPotentialLocalPathForFileName(fileName, SettingsService.SelectedDownloadLocation);
		}

		string GetPotentialOtherNonDefaultLocalPathForFileName(string fileName)
		{
			// The opposite of the selected location: internal when external is selected, and
			// external for internal or any other value.
			return GetPotentialLocalPathForFileName(fileName, SettingsService.SelectedDownloadLocation == DownloadLocation.AppExternalStorage
				? DownloadLocation.AppInternalStorage
				: DownloadLocation.AppExternalStorage
			);
		}


		/// <summary>
		/// Returns the first candidate that exists. If neither exists, returns the selected
		/// location's path, so callers get a path where a new file would go.
		/// </summary>
		public string GetLocalPathForFileName(string fileName)
		{
			var pathToTry = new[] { GetPotentialLocalPathForFileName(fileName), GetPotentialOtherNonDefaultLocalPathForFileName(fileName) };

			foreach (var item in pathToTry)
			{
				if (System.IO.File.Exists(item))
				{
					return item;
				}
			}


			return pathToTry.FirstOrDefault();
		}

		public bool IsLocalFileExisting(string fileName)
		{
			EnsureExternalDirectoryExists();
			var path = GetPotentialLocalPathForFileName(fileName);
			return File.Exists(path) || File.Exists(GetPotentialOtherNonDefaultLocalPathForFileName(fileName));
		}

		public string MoveToLocalFolder(string localFileName)
		{
			EnsureExternalDirectoryExists();

			var name = Path.GetFileName(localFileName);
			var destination = GetPotentialLocalPathForFileName(name);
			var pathToOldFile = GetPotentialLocalPathForFileName(localFileName);
			// An empty string signals that there was nothing to move.
			if (!File.Exists(pathToOldFile))
			{
				return string.Empty;
			}

			if (pathToOldFile == destination)
			{
				return destination;
			}

			// An existing destination is deleted first, because File.Move throws when the
			// destination already exists.
			if (System.IO.File.Exists(destination))
			{
				File.Delete(destination);
			}

			File.Move(pathToOldFile, destination);
			return destination;
		}


		public async Task<Stream> OpenFileAsync(string fileName)
		{
			// Content URIs are copied fully into memory and rewound to position 0. The returned
			// stream stays readable after the resolver stream is disposed.
			if (fileName.StartsWith("content://", StringComparison.InvariantCultureIgnoreCase))
			{
				var uri = Android.Net.Uri.Parse(fileName);
				var ms = new MemoryStream();
				using (Stream streamContentResolver = Platform.CurrentActivity.ContentResolver.OpenInputStream(uri))
				{
					await streamContentResolver.CopyToAsync(ms).ConfigureAwait(false);
					await streamContentResolver.FlushAsync();
					ms.Seek(0, SeekOrigin.Begin);
				}

				return ms;
			}

			EnsureExternalDirectoryExists();

			var openPath = GetPotentialLocalPathForFileName(fileName);
			// OpenOrCreate creates an empty file when none exists under the selected location. The
			// stream is read-write, and other readers are allowed.
			return File.Open(openPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
		}

		/// <summary>
		/// FileMode.Create truncates any existing temp file with the same name. The work is
		/// synchronous and returns an already completed task.
		/// </summary>
		public Task<FileStream> OpenTempFileAsync(string fileName)
		{
			var storagePathCache = Application.Context.CacheDir.AbsolutePath;
			Directory.CreateDirectory(Path.Combine(storagePathCache, CACHE_FOLDER_NAME));

			var openPath = Path.Combine(storagePathCache, CACHE_FOLDER_NAME, fileName);
			var fileStream = File.Open(openPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);

			return Task.FromResult(fileStream);
		}

		/// <summary>
		/// Creates the backups folder but not the file; it only returns the path.
		/// </summary>
		public string GetLocalPathForTempFileName(string fileName)
		{
			var storagePathCache = Application.Context.CacheDir.AbsolutePath;
			Directory.CreateDirectory(Path.Combine(storagePathCache, CACHE_FOLDER_NAME));

			return Path.Combine(storagePathCache, CACHE_FOLDER_NAME, fileName);
		}

		#endregion
	}
}
