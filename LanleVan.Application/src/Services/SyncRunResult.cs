/*
 * Totals one sync run's moved rows and files and collects its errors.
 */
namespace LanleVan.Application.Services;

public sealed class SyncRunResult
{
    public int Pushed { get; set; }
    public int Pulled { get; set; }
    public int FilesUp { get; set; }
    public int FilesDown { get; set; }
    /// <summary>
    /// Success is derived from Errors on every read.
    /// </summary>
    public bool Ok => Errors.Count == 0;
    public List<string> Errors { get; set; } = new();
}
