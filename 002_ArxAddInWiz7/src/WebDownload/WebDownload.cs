/*
 * Declares callbacks for a finished download's bytes and for progress, which returns bool.
 */
namespace ArxAddInWiz7.WebDownload
{
    public delegate void DownloadCompleteHandler(byte[] dataDownloaded);
    public delegate bool DownloadProgressHandler(int bytesRead, int totalBytes);
    }
