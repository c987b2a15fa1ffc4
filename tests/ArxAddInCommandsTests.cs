/*
 * ArxAddInWiz7's start, Code Gallery, Code Finder, LiveUpdate, ARX Help, options page, About box
 * and acad.rx, run through its Connect in the IDE stand-in, then the date rules of the update check
 * at load.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Xml;
using ArxAddInWiz7;
using ArxAddInWiz7.Web;
using ConfigItemsLib;
using EnvDTE;
using LiveUpdate;
using VisualStudio;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Drives the add-in's commands through an Ide instance. Each test loads ArxAddInWiz7 with
	/// chosen settings, runs a command either through Connect or through the IDE, and then checks
	/// the settings file, captured native output, message boxes or files written to disk. Setting
	/// reads one value back from the settings XML, and Handled calls Exec directly to learn whether
	/// a command is claimed. LiveUpdateStatus serves update instructions from a local
	/// LiveUpdateServer through a temporary default proxy and returns the update dialog's status
	/// text. The "Settings" collection keeps these tests from running in parallel with other
	/// classes in that collection.
	/// </summary>
	[Collection("Settings")]
	public class ArxAddInCommandsTests
	{
		/// <summary>
		/// Loads the settings file from disk on every call, so it sees whatever the add-in last
		/// wrote. sPath is relative to /Autodesk/Wizards/ObjectARX, and a path with no node makes
		/// InnerText throw.
		/// </summary>
		private static string Setting(Ide oIde, string sPath)
		{
			XmlDocument oDoc = new XmlDocument();
			oDoc.Load(oIde.SettingsFile);
			return oDoc.SelectSingleNode("/Autodesk/Wizards/ObjectARX/" + sPath).InnerText;
		}

		/// <summary>
		/// Goes straight to Exec on Connect as an IDTCommandTarget, bypassing the IDE's command
		/// dispatch. bHandled starts false, so a true result means Exec itself set it.
		/// </summary>
		private static bool Handled(AddInHost oAddIn, string sCommand)
		{
			object oIn = null, oOut = null;
			bool bHandled = false;
			((IDTCommandTarget)oAddIn.Connect).Exec("ArxAddInWiz7.Connect." + sCommand, vsCommandExecOption.vsCommandExecOptionDoDefault, ref oIn, ref oOut, ref bHandled);
			return bHandled;
		}

		[Fact]
		public void StartShowsTheHowToOnceAndTheExplorerWhenAsked()
		{
			using (Ide oIde = new Ide())
			{
				// The form is shown before loading because the test later asserts that a tool
				// window is visible.
				oIde.Form.Show();
				oIde.OpenSample();
				// DisplaysAtLoadTime True makes StartupComplete open the Class Explorer tool
				// window. FirstTime keeps its default, under which StartupComplete opens the
				// how-to help topic.
				AddInHost oAddIn = oIde.LoadArxAddInWiz7("ClassExplorer/DisplaysAtLoadTime", "True");
				string sHelp = NativeOutput.Capture(oAddIn.StartupComplete);
				Assert.Contains("HtmlHelp: display topic ", sHelp);
				Assert.Contains("ArxWizardHelp.chm::HTML/HowToUseObjectARXWizard.htm", sHelp);
				Assert.Single(oIde.Dte.WindowsModel.ToolWindows, w => w.Caption == "Autodesk Class Explorer" && w.Visible);

				// Shutdown stores FirstTime as False. A second load with FirstTime False then
				// gives no native output at all from StartupComplete.
				oAddIn.Shutdown();
				Assert.Equal("False", Setting(oIde, "FirstTime"));
				Assert.Equal("", NativeOutput.Capture(oIde.LoadArxAddInWiz7("FirstTime", "False").StartupComplete));
				oIde.Form.Dispose();
			}
		}

		[Fact]
		public void SmallCommandsAreHandled()
		{
			using (Ide oIde = new Ide())
			{
				AddInHost oAddIn = oIde.LoadArxAddInWiz7();
				Assert.True(Handled(oAddIn, "CodeGallery"));
				Assert.True(Handled(oAddIn, "CodeFinder"));
				Assert.True(Handled(oAddIn, "AboutBox"));
				// AboutBox is the only one of the three that shows a message box, so the list
				// holds just its text. CodeGallery and CodeFinder are checked only for being
				// handled.
				Assert.Equal(new[] { "About..." }, oIde.MessageBoxes);
				oAddIn.Shutdown();
			}
		}

		/// <summary>
		/// What the update dialog that oOpen opens says, its download sent through the proxy
		/// setting to the update server's stand-in here, serving the instructions (none: the
		/// server is down). The setting is put back.
		/// </summary>
		private static string LiveUpdateStatus(string sInstructions, Action oOpen)
		{
			// oServer stays null when sInstructions is null. The dialog's request then finds
			// nothing listening on port 8181, and the unreachable-server status comes back.
			LiveUpdateServer oServer = null;
			if (sInstructions != null)
			{
				// Writes the instructions to installs/server/liveupdate/devcon.txt under the
				// current directory, which is the folder the server is started on.
				string sFolder = Path.Combine(Environment.CurrentDirectory, "installs", "server");
				Directory.CreateDirectory(Path.Combine(sFolder, "liveupdate"));
				File.WriteAllText(Path.Combine(sFolder, "liveupdate", "devcon.txt"), sInstructions);
				oServer = new LiveUpdateServer(8181, sFolder);
				oServer.Start();
			}
			IWebProxy oProxy = WebRequest.DefaultWebProxy;
			WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", 8181);
			try
			{
				oOpen();
				// Takes the newest open LiveUpdateDlg, so dialogs left from earlier calls do not
				// get in the way. Its first Label is read as the status line.
				LiveUpdateDlg oDlg = Application.OpenForms.OfType<LiveUpdateDlg>().Last();
				Label oStatus = oDlg.Controls.OfType<Label>().First();
				// The status changes after oOpen returns, so WaitFor polls until the text leaves
				// "Looking for updates...". If WaitFor returns false, the assertion fails.
				Assert.True(Ide.WaitFor(() => oStatus.Text != "Looking for updates..."));
				string sStatus = oStatus.Text;
				// Closing the dialog here lets the count of open dialogs in
				// LoadChecksForUpdatesByTheDates return to where it started.
				oDlg.Close();
				return sStatus;
			}
			finally
			{
				WebRequest.DefaultWebProxy = oProxy;
				if (oServer != null)
					oServer.Stop();
			}
		}

		[Fact]
		public void LiveUpdateTellsWhetherANewerVersionExists()
		{
			using (Ide oIde = new Ide())
			{
				// Ide.Date(n) gives the stored form of the date n days back. The later check shows
				// Date(0) equal to what a check writes for today.
				AddInHost oAddIn = oIde.LoadArxAddInWiz7("LiveUpdate/LastDate", Ide.Date(40));
				Action oCommand = () => oIde.Run("ArxAddInWiz7.Connect.LiveUpdate");

				// Two sections are served, and the status quotes 4, 0, 0, 1 from the second rather
				// than the higher 9, 0, 0, 0 of the first. So only the matching section is
				// compared with the installed 4, 0, 0, 0.
				Assert.StartsWith("A newer version (4, 0, 0, 1) is available", LiveUpdateStatus(
					"[ARX Wizards for AutoCAD 2005]\nVersion=9, 0, 0, 0\n[ARX Wizards for AutoCAD 2006]\nVersion=4, 0, 0, 1\nUrl=http://updates.example/x.msi\n", oCommand));
				oAddIn.Shutdown();
				// A completed check leaves LastDate at today in the file after Shutdown.
				Assert.Equal(Ide.Date(0), Setting(oIde, "LiveUpdate/LastDate"));

				// The same command with an equal version, and then with no server at all, gives
				// the other two statuses.
				Assert.StartsWith("Your version (4, 0, 0, 0) is up to date", LiveUpdateStatus("[ARX Wizards for AutoCAD 2006]\nVersion=4, 0, 0, 0\n", oCommand));
				Assert.StartsWith("The update server could not be reached", LiveUpdateStatus(null, oCommand));
			}
		}

		[Fact]
		public void LoadChecksForUpdatesByTheDates()
		{
			// Starts a fresh Ide, loads the add-in with the given name/value pairs and shuts it
			// down at once. It returns the Ide so the caller can read its settings and message
			// boxes and then dispose it.
			Func<string[], Ide> Load = settings =>
			{
				Ide oIde = new Ide();
				oIde.LoadArxAddInWiz7(settings).Shutdown();
				return oIde;
			};
			// Counted first so the last assertion can show that no dialog opened in this test is
			// left open.
			int iOpen = Application.OpenForms.OfType<LiveUpdateDlg>().Count();

			// Due after 7 days: the dialog opens and asks the update server, and the try is stored
			Ide oDue = null;
			// Frequency 7, LastDate 10 days back and LastTry yesterday make the check due. The
			// load runs inside LiveUpdateStatus so the proxy and server are in place when the
			// dialog asks.
			Assert.StartsWith("Your version (4, 0, 0, 0) is up to date", LiveUpdateStatus("[ARX Wizards for AutoCAD 2006]\nVersion=4, 0, 0, 0\n",
				() => oDue = Load(new[] { "LiveUpdate/Frequency", "7", "LiveUpdate/LastDate", Ide.Date(10), "LiveUpdate/LastTry", Ide.Date(1) })));
			// A due check stores today as LastTry.
			using (oDue)
				Assert.Equal(Ide.Date(0), Setting(oDue, "LiveUpdate/LastTry"));
			// Tried today, or not due yet: nothing
			using (Ide oIde = Load(new[] { "LiveUpdate/LastDate", Ide.Date(200), "LiveUpdate/LastTry", Ide.Date(0) }))
				Assert.Empty(oIde.MessageBoxes);
			// LastDate only 3 days back with Frequency 7 is not due, so LastTry stays at
			// yesterday.
			using (Ide oIde = Load(new[] { "LiveUpdate/Frequency", "7", "LiveUpdate/LastDate", Ide.Date(3), "LiveUpdate/LastTry", Ide.Date(1) }))
				Assert.Equal(Ide.Date(1), Setting(oIde, "LiveUpdate/LastTry"));
			// Off, but six months old: the user is asked, and a no checks nothing
			using (Ide oIde = Load(new[] { "LiveUpdate/Active", "Off", "LiveUpdate/LastDate", Ide.Date(200), "LiveUpdate/LastTry", Ide.Date(1) }))
			{
				// The single message box is the question. LastTry unchanged at yesterday shows
				// that no check ran afterwards.
				Assert.Equal(new[] { "LiveUpdate" }, oIde.MessageBoxes);
				Assert.Equal(Ide.Date(1), Setting(oIde, "LiveUpdate/LastTry"));
			}
			Assert.Equal(iOpen, Application.OpenForms.OfType<LiveUpdateDlg>().Count());
		}

		[Fact]
		public void ArxHelpLooksUpTheWordAtTheCaret()
		{
			using (Ide oIde = new Ide())
			{
				oIde.OpenSample();
				AddInHost oAddIn = oIde.LoadArxAddInWiz7();
				ConfigItems oItems = new ConfigItems();
				// Helps/First is emptied through ConfigItems, leaving ArxHelp with no help file to
				// open.
				oItems.SetConfigItem("Autodesk/Wizards/ObjectARX/Helps/First", "", "");

				// No help file: the user is asked for one, and a cancel ends quietly
				Assert.Equal("", NativeOutput.Capture(() => oIde.Run("ArxAddInWiz7.Connect.ArxHelp")));
				// Two message boxes are shown: one with empty text and the prompt to pick a .chm
				// file. The cancelled pick leaves no HtmlHelp output.
				Assert.Equal(new[] { "", "Please select ObjectARX .chm help file." }, oIde.MessageBoxes);

				oItems.SetConfigItem("Autodesk/Wizards/ObjectARX/Helps/First", "", "/help/arxref.chm");
				// Before any document is opened here, the command opens the help file itself.
				Assert.Contains("HtmlHelp: display topic /help/arxref.chm", NativeOutput.Capture(() => oIde.Run("ArxAddInWiz7.Connect.ArxHelp")));

				DocumentModel oDocument = oIde.Dte.OpenDocument(oIde.Dte.SolutionModel.ProjectNamed("ArxProject").Files[1]);
				// The caret is placed 5 characters into IMPLEMENT_ARX_ENTRYPOINT with an empty
				// selection, so the whole word around it is looked up.
				int iWord = oDocument.Buffer.Text.IndexOf("IMPLEMENT_ARX_ENTRYPOINT") + 5;
				oDocument.Select(iWord, iWord);
				Assert.Contains("index keyword 'IMPLEMENT_ARX_ENTRYPOINT'", NativeOutput.Capture(() => oIde.Run("ArxAddInWiz7.Connect.ArxHelp")));
				// The lookup leaves the caret where it was.
				Assert.Equal(iWord, oDocument.SelectionModel.Active);
				// A non-empty selection is looked up as it stands. Characters 5 to 8 of
				// IMPLEMENT_ARX_ENTRYPOINT give MENT.
				oDocument.Select(iWord, iWord + 4);
				Assert.Contains("index keyword 'MENT'", NativeOutput.Capture(() => oIde.Run("ArxAddInWiz7.Connect.ArxHelp")));
				oAddIn.Shutdown();
			}
		}

		[Fact]
		public void OptionsPageSavesOnOk()
		{
			using (Ide oIde = new Ide())
			{
				AddInHost oAddIn = oIde.LoadArxAddInWiz7();
				OptionsControl oPage = new OptionsControl();
				// OnAfterCreated fills the tree from the settings. The GenerateAcadRx node sits
				// four levels down and is found by its text.
				oPage.OnAfterCreated(oIde.Dte.As<DTE>());
				OptionsControlTreeView oTree = oPage.Controls.OfType<OptionsControlTreeView>().Single();
				TreeNode oNode = oTree.Nodes[0].Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "GenerateAcadRx = False");

				oTree.EditValue(oNode);
				oTree.SaveText("True");
				// OnCancel drops the pending edit, so the OnOK after it writes nothing and the
				// file keeps False.
				oPage.OnCancel();
				oPage.OnOK();
				Assert.Equal("False", Setting(oIde, "GenerateAcadRx"));

				oTree.EditValue(oNode);
				oTree.SaveText("True");
				// SaveText updates the node text at once. The file changes only when OnOK runs.
				Assert.Equal("GenerateAcadRx = True", oNode.Text);
				oPage.OnOK();
				Assert.Equal("True", Setting(oIde, "GenerateAcadRx"));

				// One settings file: the help file set here is the one ARX Help opens
				oTree.EditValue(oTree.Nodes[0].Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Helps").Nodes[0]);
				// Sets the first child of Helps. ArxHelp reads the same settings file, so it opens
				// this path.
				oTree.SaveText("/help/page.chm");
				oPage.OnOK();
				Assert.Contains("HtmlHelp: display topic /help/page.chm", NativeOutput.Capture(() => oIde.Run("ArxAddInWiz7.Connect.ArxHelp")));
				oAddIn.Shutdown();
			}
		}

		[Fact]
		public void LaunchWritesAcadRxInLoadOrder()
		{
			using (Ide oIde = new Ide())
			{
				oIde.OpenSample();
				// With GenerateAcadRx True, the add-in attaches to the debugger's OnEnterRunMode.
				// WaitFor makes sure a handler is attached before debugging starts.
				AddInHost oAddIn = oIde.LoadArxAddInWiz7("GenerateAcadRx", "True");
				Assert.True(Ide.WaitFor(() => oIde.Dte.Events.DebuggerEvents.HandlerCount("OnEnterRunMode") > 0));
				// The startup project's modules, whichever project is selected
				oIde.Select("DbxProject");
				oIde.Run("Debug.Start");

				string sDebug = Path.Combine(oIde.Folder, "Sample", "ArxProject", "Debug");
				string[] modules = File.ReadAllLines(Path.Combine(sDebug, "acad.rx"));
				// Each line of acad.rx is a full path, so only the part after the last backslash
				// is compared. DbxProject.dbx must come ahead of ArxProject.arx.
				Assert.Equal(new[] { "DbxProject.dbx", "ArxProject.arx" }, modules.Select(m => m.Substring(m.LastIndexOf('\\') + 1)));
				string sLog = Path.Combine(sDebug, "acad.log");
				// Waits for the run's acad.log to name the full path of the second module. This
				// shows the list was loaded to its end before stopping.
				Assert.True(Ide.WaitFor(() => File.Exists(sLog) && File.ReadAllText(sLog).Contains("loads: " + modules[1])));
				oIde.Run("Debug.StopDebugging");
				oAddIn.Shutdown();
			}
		}
	}
}
