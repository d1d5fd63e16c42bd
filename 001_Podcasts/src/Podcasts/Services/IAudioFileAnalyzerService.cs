/*
 * Computes a root-mean-square level for the audio file at the given path.
 */
namespace Podcasts.Services
{
    public interface IAudioFileAnalyzerService
    {
		double CalculateRms(string filePath);
	}
}
