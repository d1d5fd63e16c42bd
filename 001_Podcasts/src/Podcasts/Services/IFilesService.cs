/*
 * File access by name in a local folder and a temp area: open, locate, size, delete and check
 * existence, and move temp files into the local folder. It also checks whether a DownloadLocation
 * can be reached.
 */
using Podcasts.Models;
using System.IO;
using System.Threading.Tasks;

namespace Podcasts.Services
{
    public interface IFilesService
    {
        /// <summary>
        /// OpenTempFileAsync returns a FileStream, while OpenFileAsync returns a plain Stream.
        /// </summary>
        Task<FileStream> OpenTempFileAsync(string fileName);

        Task<Stream> OpenFileAsync(string fileName);

		string GetLocalPathForFileName(string fileName);

		string GetLocalPathForTempFileName(string fileName);

        void DeleteLocalFile(string fileName);
        
        bool IsLocalFileExisting(string fileName);

        string MoveToLocalFolder(string localFileName);

        long GetFileSize(string fileName);

        bool EnsureDownloadLocationReachable(DownloadLocation value);
        bool CanUseExternalStorage { get; }
    }
}
