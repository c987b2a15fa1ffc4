/*
 * Downloads a file in chunks, reporting the bytes read so far through ProgressCallback, which
 * stops the download by returning false, and the whole data through CompleteCallback. Errors of
 * the request are thrown to the caller.
 */
namespace ArxAddInWiz7.WebDownload
{
	using System.IO;
	using System.Net;

	public class Downloader
	{
		public DownloadProgressHandler ProgressCallback;
		public DownloadCompleteHandler CompleteCallback;

		public void Download(string url)
		{
			WebRequest request = WebRequest.Create(url);
			using (WebResponse response = request.GetResponse())
			using (Stream stream = response.GetResponseStream())
			{
				// ContentLength is -1 when the server does not give it
				int totalBytes = (int) response.ContentLength;
				MemoryStream data = new MemoryStream();
				byte[] buffer = new byte[4096];
				int read;
				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					data.Write(buffer, 0, read);
					if (ProgressCallback != null && !ProgressCallback((int) data.Length, totalBytes))
						return;
				}

				if (CompleteCallback != null)
					CompleteCallback(data.ToArray());
			}
		}
	}
}
