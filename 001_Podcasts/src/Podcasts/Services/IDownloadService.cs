/*
 * Starts a download from a source to a destination under an identifier that Cancel later takes.
 * InitAsync sets up the service.
 */
using System.Threading.Tasks;

namespace Podcasts.Services
{
    public interface IDownloadService
    {
        Task DownloadAsync(Download dld, string downloadIdentifier, string from, string to, string title, bool evenMobile);

        Task InitAsync();

        void Cancel(string downloadIdentifier);
    }
}
