/*
 * Captures a MAUI View and returns the capture as raw bytes.
 */
using Microsoft.Maui.Controls;

namespace Podcasts.Services
{
    public interface IScreenshotService
    {
		byte[] GetForView(View view);
    }
}
