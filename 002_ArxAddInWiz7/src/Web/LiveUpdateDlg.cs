/*
 * The LiveUpdate dialog. It downloads the update instructions from
 * Connect.szLiveUpateInstructionsUrl on a worker thread, finds the section named by
 * Connect.LiveUpdateKey and reads its Version and Url lines, e.g.
 *     [ARX Wizards for AutoCAD 2006]
 *     Version=4, 0, 0, 1
 *     Url=http://updates.example/liveupdate/ArxWizards.msi
 * It tells the user whether that version is newer than Connect.LiveUpdateVersion, with the link
 * to get it, and stores today as the LiveUpdate/LastDate setting. A failed download is told to
 * the user and stores nothing.
 */
namespace ArxAddInWiz7.Web
{
	using System;
	using System.Drawing;
	using System.Text;
	using System.Threading;
	using System.Windows.Forms;
	using ArxAddInWiz7.WebDownload;

	public class LiveUpdateDlg : Form
	{
		private Label		statusLabel;
		private ProgressBar	progressBar;
		private LinkLabel	downloadLink;
		private Button		closeButton;

		/// <summary>
		/// Delegate type through which the catch in Download queues ShowStatus onto the UI thread.
		/// </summary>
		private delegate void ShowStatusHandler(string text);

		public LiveUpdateDlg()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.statusLabel = new Label();
			this.progressBar = new ProgressBar();
			this.downloadLink = new LinkLabel();
			this.closeButton = new Button();
			this.SuspendLayout();

			this.statusLabel.Location = new Point(8, 8);
			this.statusLabel.Size = new Size(336, 40);
			this.statusLabel.Text = "Looking for updates...";

			this.progressBar.Location = new Point(8, 52);
			this.progressBar.Size = new Size(336, 16);

			this.downloadLink.Location = new Point(8, 76);
			this.downloadLink.Size = new Size(336, 16);
			this.downloadLink.Visible = false;
			this.downloadLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.downloadLink_LinkClicked);

			this.closeButton.Location = new Point(268, 100);
			this.closeButton.Text = "Close";
			this.closeButton.Click += new EventHandler(this.closeButton_Click);

			this.ClientSize = new Size(352, 132);
			this.Controls.AddRange(new Control[] { this.statusLabel, this.progressBar, this.downloadLink, this.closeButton });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Text = "LiveUpdate";
			this.ResumeLayout(false);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// The thread starts from OnLoad, after the form's window exists, so the worker's
			// BeginInvoke calls have a handle to post to. As a background thread it does not keep
			// the process alive once the dialog is gone.
			System.Threading.Thread thread = new System.Threading.Thread(new ThreadStart(Download));
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Runs on the worker thread and never touches a control itself: this catch, OnProgress and
		/// OnComplete queue every change through BeginInvoke, and only ShowProgress, ShowStatus and
		/// ShowResult set controls, on the UI thread.
		/// </summary>
		private void Download()
		{
			Downloader downloader = new Downloader();
			downloader.ProgressCallback = new DownloadProgressHandler(OnProgress);
			downloader.CompleteCallback = new DownloadCompleteHandler(OnComplete);
			try
			{
				// Blocks until all data is read or OnProgress returns false; when all data
				// arrives, OnComplete is called on this same thread before Download returns.
				downloader.Download(Connect.szLiveUpateInstructionsUrl);
			}
			catch (Exception e)
			{
				// A dialog that is already disposed gets no message; otherwise the fixed line and
				// the exception's own text are shown, and nothing is stored.
				if (!IsDisposed)
					BeginInvoke(new ShowStatusHandler(ShowStatus), new object[] { "The update server could not be reached:\n" + e.Message });
			}
		}

		/// <summary>
		/// Called by Downloader after each chunk of up to 4096 bytes; returning false makes it stop
		/// reading and skip CompleteCallback.
		/// </summary>
		private bool OnProgress(int bytesRead, int totalBytes)
		{
			// A closed dialog stops the download
			if (IsDisposed)
				return false;

			// totalBytes is -1 when the server sends no length, so the bar is then left as it is.
			if (totalBytes > 0)
				BeginInvoke(new DownloadProgressHandler(ShowProgress), new object[] { bytesRead, totalBytes });
			return true;
		}

		private void OnComplete(byte[] dataDownloaded)
		{
			if (!IsDisposed)
				BeginInvoke(new DownloadCompleteHandler(ShowResult), new object[] { dataDownloaded });
		}

		/// <summary>
		/// Matches DownloadProgressHandler so it can be queued with that delegate type. Math.Min
		/// keeps Value within Maximum if more bytes arrive than announced; a larger Value would
		/// throw.
		/// </summary>
		private bool ShowProgress(int bytesRead, int totalBytes)
		{
			progressBar.Maximum = totalBytes;
			progressBar.Value = Math.Min(bytesRead, totalBytes);
			return true;
		}

		private void ShowStatus(string text)
		{
			statusLabel.Text = text;
		}

		private void ShowResult(byte[] dataDownloaded)
		{
			// Fills the bar even when no length was known and no progress was shown.
			progressBar.Value = progressBar.Maximum;

			// Only the lines of our section count
			string version = null;
			string url = null;
			bool inSection = false;
			// The data is read as ASCII and split on line feeds, and Trim drops the carriage
			// returns of CRLF lines. Any line starting with [ closes the current section, and only
			// one equal to LiveUpdateKey, brackets included, opens ours. A later Version or Url
			// line overwrites an earlier one, e.g. "Version=4, 0, 0, 1" gives "4, 0, 0, 1".
			foreach (string line in Encoding.ASCII.GetString(dataDownloaded).Split('\n'))
			{
				string text = line.Trim();
				if (text.StartsWith("["))
					inSection = (text == Connect.LiveUpdateKey);
				else if (inSection && text.StartsWith("Version="))
					version = text.Substring(8).Trim();
				else if (inSection && text.StartsWith("Url="))
					url = text.Substring(4).Trim();
			}

			if (version == null)
			{
				ShowStatus("No update is listed for " + Connect.LiveUpdateKey + ".");
			}
			else if (CompareVersions(version, Connect.LiveUpdateVersion) > 0)
			{
				ShowStatus("A newer version (" + version + ") is available. You have version " + Connect.LiveUpdateVersion + ".");
				// Without a Url line, the newer version is told but no link is shown.
				if (url != null)
				{
					downloadLink.Text = url;
					downloadLink.Visible = true;
				}
			}
			else
			{
				ShowStatus("Your version (" + Connect.LiveUpdateVersion + ") is up to date.");
			}

			// The check is done: store its date, MM/dd/yyyy as LastTry is
			System.Globalization.DateTimeFormatInfo dtFormat = new System.Globalization.DateTimeFormatInfo();
			// With this short date pattern, the "d" format writes a two-digit month and day and a
			// four-digit year, whatever the user's culture.
			dtFormat.ShortDatePattern = "MM/dd/yyyy";
			XmlConfigurator.XmlConfig config = new XmlConfigurator.XmlConfig(Connect.AddInCompany, Connect.AddInProductName, Connect.AddInBaseConfigName);
			config.SetValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/LastDate", DateTime.Today.ToString("d", dtFormat));
			// The settings document is shared by every XmlConfig, so this Save also writes any
			// other unsaved setting changes.
			config.Save();
		}

		/// <summary>
		/// Compares versions such as "4, 0, 0, 1" part by part: above zero when a is newer.
		/// </summary>
		public static int CompareVersions(string a, string b)
		{
			// Missing parts count as zero. For example, "4, 0, 0, 1" against "4, 0" compares 4=4
			// and 0=0, then 0 against a missing 0, then 1 against 0, and returns above zero. A
			// part that is not a whole number makes int.Parse throw.
			string[] aParts = a.Split(',');
			string[] bParts = b.Split(',');
			for (int i = 0; i < Math.Max(aParts.Length, bParts.Length); i++)
			{
				int aPart = (i < aParts.Length ? int.Parse(aParts[i].Trim()) : 0);
				int bPart = (i < bParts.Length ? int.Parse(bParts[i].Trim()) : 0);
				if (aPart != bPart)
					return aPart.CompareTo(bPart);
			}
			return 0;
		}

		private void downloadLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Process.Start hands the URL to the shell, which opens it with its default handler.
			System.Diagnostics.Process.Start(downloadLink.Text);
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			Close();
		}
	}
}
