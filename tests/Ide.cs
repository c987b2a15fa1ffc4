/*
 * Test helper: the IDE's stand-in with its model alone (no window), on a machine whose
 * application-data folder is a temporary one. Add-ins load as the IDE loads them: DebugAttach from
 * a copy of its installed folder, through a relative path written with '\', ArxAddInWiz7 from the
 * tests' folder, where its data files are.
 */
using System;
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

		public Ide()
		{
			Folder = Path.Combine(Environment.CurrentDirectory, "installs", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			Program.SetUpMachine(Environment.CurrentDirectory + "/..");
			Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders")
				.SetValue("AppData", Path.Combine(Folder, "AppData"));
		}

		/// <summary>
		/// DebugAttach, from a copy of out/DebugAttach in this IDE's folder.
		/// </summary>
		public AddInHost LoadDebugAttach()
		{
			string sInstalled = Path.Combine(Environment.CurrentDirectory, "..", "DebugAttach");
			string sCopy = Path.Combine(Folder, "DebugAttach");
			Directory.CreateDirectory(sCopy);
			foreach (string sFile in Directory.GetFiles(sInstalled))
				if (!sFile.EndsWith(".xml"))
					File.Copy(sFile, Path.Combine(sCopy, Path.GetFileName(sFile)));
			return AddInHost.Load(Dte, Path.Combine(sCopy, "DebugAttach.dll"));
		}

		/// <summary>
		/// ArxAddInWiz7 from the tests' folder, for a user who checked for updates today, so that
		/// its load asks nothing.
		/// </summary>
		public AddInHost LoadArxAddInWiz7()
		{
			string sSettings = Path.Combine(Folder, "AppData", "Autodesk", "ObjectARX Wizards for AutoCAD 2006", "settings.xml");
			Directory.CreateDirectory(Path.GetDirectoryName(sSettings));
			XmlDocument oSettings = new XmlDocument();
			oSettings.Load(Path.Combine(Environment.CurrentDirectory, "settings.xml"));
			oSettings.SelectSingleNode("//LiveUpdate/LastTry").InnerText = DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
			oSettings.Save(sSettings);

			return AddInHost.Load(Dte, Path.Combine(Environment.CurrentDirectory, "ArxAddInWiz7.dll"));
		}

		/// <summary>
		/// Opens a copy of the sample solution, which the jobs may change.
		/// </summary>
		public void OpenSample()
		{
			string sSample = Path.Combine(Environment.CurrentDirectory, "..", "..", "stubs", "Sample");
			string sCopy = Path.Combine(Folder, "Sample");
			foreach (string sFile in Directory.GetFiles(sSample, "*", SearchOption.AllDirectories))
			{
				string sTarget = Path.Combine(sCopy, sFile.Substring(sSample.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
				File.Copy(sFile, sTarget);
			}
			Dte.SolutionModel.Open(Path.Combine(sCopy, "Sample.sln"));
		}

		public void Dispose()
		{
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
