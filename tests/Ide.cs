/*
 * Test helper: the IDE's stand-in, its window never shown, on a machine whose
 * application-data folder is a temporary one. Add-ins load as the IDE loads them: DebugAttach from
 * a copy of its installed folder, through a relative path written with '\', ArxAddInWiz7 from the
 * tests' folder, where its data files are. Message boxes are closed as they open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using VisualStudio;

namespace Tests
{
	public class Ide : IDisposable
	{
		public readonly Dte Dte = new Dte();
		public readonly string Folder;
		/// <summary>
		/// The main window, never shown: it holds the IDE's own commands.
		/// </summary>
		public readonly MainForm Form;
		/// <summary>
		/// The captions of the message boxes the add-ins showed, which were closed at once.
		/// </summary>
		public readonly List<string> MessageBoxes = new List<string>();
		private readonly Timer mBoxes = new Timer { Interval = 100 };

		private readonly bool mFirstStart;

		public Ide() : this(Path.Combine(Environment.CurrentDirectory, "installs", Guid.NewGuid().ToString("N")))
		{
			mFirstStart = true;
			Registry.CurrentUser.DeleteSubKeyTree(AddInHost.PreloadAddinState, false);
		}

		/// <summary>
		/// A new start of the IDE on the machine of another one.
		/// </summary>
		public Ide(string sFolder)
		{
			Form = new MainForm(Dte);
			mBoxes.Tick += (s, e) =>
			{
				foreach (Form oBox in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
				{
					MessageBoxes.Add(oBox.Text);
					oBox.Close();
				}
			};
			mBoxes.Start();
			Folder = sFolder;
			Directory.CreateDirectory(Folder);
			Program.SetUpMachine(Environment.CurrentDirectory + "/..");
			Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders")
				.SetValue("AppData", Path.Combine(Folder, "AppData"));
			Dte.LoadCommandBars();
		}

		/// <summary>
		/// Ends the IDE as its program does.
		/// </summary>
		public void Exit(params AddInHost[] addIns)
		{
			foreach (AddInHost oAddIn in addIns)
				oAddIn.Shutdown();
			Dte.SaveCommandBars();
		}

		/// <summary>
		/// DebugAttach, from a copy of out/DebugAttach that all the tests share, since a process
		/// loads an assembly once. Its saved state is dropped for a machine's first start.
		/// </summary>
		public AddInHost LoadDebugAttach()
		{
			string sInstalled = Path.Combine(Environment.CurrentDirectory, "..", "DebugAttach");
			string sCopy = Path.Combine(Environment.CurrentDirectory, "installs", "DebugAttach");
			Directory.CreateDirectory(sCopy);
			foreach (string sFile in Directory.GetFiles(sInstalled).Where(f => !File.Exists(Path.Combine(sCopy, Path.GetFileName(f)))))
				File.Copy(sFile, Path.Combine(sCopy, Path.GetFileName(sFile)));
			if (mFirstStart)
				File.Delete(Path.Combine(sCopy, "debugattach.xml"));
			return AddInHost.Load(Dte, Path.Combine(sCopy, "DebugAttach.dll"));
		}

		private static ConfigItemsLib.ConfigItems sSettings;

		/// <summary>
		/// ConfigItems' one document is dropped before its file name is this machine's; the instance
		/// kept here is never the last one, whose finalizer would save the document.
		/// </summary>
		public static void DropSettingsDocument()
		{
			if (sSettings == null)
				sSettings = new ConfigItemsLib.ConfigItems();
			sSettings.ConfigXMLDocument = null;
			sSettings.reset();
		}

		public string SettingsFile
		{
			get { return Path.Combine(Folder, "AppData", "Autodesk", "Tools", "settings.xml"); }
		}

		public static string Date(int iDaysAgo)
		{
			return DateTime.Today.AddDays(-iDaysAgo).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// ArxAddInWiz7 from the tests' folder, for a user who checked for updates today, so that
		/// its load asks nothing. Pairs of path and value under Autodesk/Wizards/ObjectARX change
		/// the user's settings.
		/// </summary>
		public AddInHost LoadArxAddInWiz7(params string[] settings)
		{
			DropSettingsDocument();
			XmlDocument oSettings = new XmlDocument();
			oSettings.Load(Path.Combine(Environment.CurrentDirectory, "settings.xml"));
			oSettings.SelectSingleNode("//LiveUpdate/LastTry").InnerText = Date(0);
			for (int i = 0; i < settings.Length; i += 2)
				oSettings.SelectSingleNode("/Autodesk/Wizards/ObjectARX/" + settings[i]).InnerText = settings[i + 1];
			oSettings.Save(SettingsFile);

			return AddInHost.Load(Dte, Path.Combine(Environment.CurrentDirectory, "ArxAddInWiz7.dll"));
		}

		/// <summary>
		/// Opens a copy of the sample solution, which the jobs may change, with the acad.exe
		/// stand-in where its ARX project looks for it. Pairs of attribute and value change the
		/// ARX project's configuration.
		/// </summary>
		public void OpenSample(params string[] arxConfiguration)
		{
			Directory.CreateDirectory(Path.Combine(Folder, "acad"));
			File.Copy(Path.Combine(Environment.CurrentDirectory, "..", "acad", "acad.exe"), Path.Combine(Folder, "acad", "acad.exe"), true);
			string sSample = Path.Combine(Environment.CurrentDirectory, "..", "..", "stubs", "Sample");
			string sCopy = Path.Combine(Folder, "Sample");
			foreach (string sFile in Directory.GetFiles(sSample, "*", SearchOption.AllDirectories))
			{
				string sTarget = Path.Combine(sCopy, sFile.Substring(sSample.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
				File.Copy(sFile, sTarget, true);
			}
			string sProject = Path.Combine(sCopy, "ArxProject", "ArxProject.vcproj");
			XmlDocument oProject = new XmlDocument();
			oProject.Load(sProject);
			for (int i = 0; i < arxConfiguration.Length; i += 2)
				((XmlElement)oProject.SelectSingleNode("/Project/Configuration")).SetAttribute(arxConfiguration[i], arxConfiguration[i + 1]);
			oProject.Save(sProject);
			Dte.SolutionModel.Open(Path.Combine(sCopy, "Sample.sln"));
		}

		public void Select(string sProject)
		{
			Dte.SelectProjects(new[] { Dte.SolutionModel.ProjectNamed(sProject) });
		}

		public void Run(string sCommand)
		{
			Dte.CommandsModel.Run(Dte.CommandsModel.Named(sCommand), null);
		}

		public string Pane(string sName)
		{
			return Dte.OutputWindow.Pane(sName).Text;
		}

		/// <summary>
		/// Waits up to five seconds for what comes from other threads, handling the window
		/// messages meanwhile.
		/// </summary>
		public static bool WaitFor(Func<bool> oDone)
		{
			for (int i = 0; i < 100 && !oDone(); i++)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(50);
			}
			return oDone();
		}

		public void Dispose()
		{
			mBoxes.Stop();
			// The processes this IDE's debugger launched or attached to, and no other
			foreach (ProcessModel oProcess in Dte.Debugger.DebuggedProcesses.List.Where(p => p.IsRunning))
				System.Diagnostics.Process.GetProcessById(oProcess.ProcessID).Kill();
			try
			{
				Directory.Delete(Folder, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
