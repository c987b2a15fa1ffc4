/*
 * The IDE's stand-in: the program. It plays the installed machine (the registry values the
 * add-ins read), loads each add-in assembly named on the command line as the IDE does (a setup
 * connection at the add-in's first start, then the normal one), opens the solution named there,
 * and shows the main window. At exit each add-in gets OnBeginShutdown, then OnDisconnection, and
 * the add-ins' commands and command bars are kept for the next start.
 *
 *     devenv.exe [add-in.dll ...] [solution.sln]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Win32;

namespace VisualStudio
{
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Dte oDte = new Dte();
			// An add-in's fault in a window of its own is told in the Output window, as the IDE
			// survives it
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			Application.ThreadException += (s, e) => oDte.OutputWindow.Pane("Add-in errors").OutputString(e.Exception + "\n");
			MainForm oForm = new MainForm(oDte);
			// The add-ins' folders lie in the install folder
			string sAddIn = args.FirstOrDefault(a => a.EndsWith(".dll")) ?? AppDomain.CurrentDomain.BaseDirectory;
			SetUpMachine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(sAddIn))));

			oDte.LoadCommandBars();
			List<AddInHost> addIns = args.Where(a => a.EndsWith(".dll")).Select(a => AddInHost.Load(oDte, a)).ToList();
			string sSolution = args.FirstOrDefault(a => a.EndsWith(".sln"));
			if (sSolution != null)
				oDte.SolutionModel.Open(sSolution);
			oForm.RefreshSolution();
			foreach (AddInHost oAddIn in addIns)
				oAddIn.StartupComplete();

			Application.Run(oForm);

			foreach (AddInHost oAddIn in addIns)
				oAddIn.Shutdown();
			oDte.SaveCommandBars();
			Environment.Exit(0);
		}

		/// <summary>
		/// The values the OS and the installers would have set: the user's application-data
		/// folder, the install path of the wizards (the folder holding the add-ins' folders) and
		/// the IDE's own folder.
		/// </summary>
		public static void SetUpMachine(string sInstallFolder)
		{
			Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders")
				.SetValue("AppData", Dte.ToWindows(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
			Registry.LocalMachine.CreateSubKey("Software\\Autodesk\\ObjectARX Wizards for AutoCAD 2004")
				.SetValue("Path", Dte.ToWindows(sInstallFolder) + "\\");
			Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\VisualStudio\\7.0\\Setup\\VS")
				.SetValue("ProductDir", Dte.ToWindows(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')) + "\\");
		}
	}

	/// <summary>
	/// One loaded add-in: its assembly, its AddIn object and its Connect object.
	/// </summary>
	public class AddInHost
	{
		public readonly AddInModel AddIn;
		private readonly Type mConnectType;
		public IDTExtensibility2 Connect;
		private static readonly List<string> sFolders = new List<string>();
		public const string PreloadAddinState = "Software\\Microsoft\\VisualStudio\\7.1\\PreloadAddinState";

		private AddInHost(AddInModel oAddIn, Type oConnectType)
		{
			AddIn = oAddIn;
			mConnectType = oConnectType;
		}

		/// <summary>
		/// Loads the assembly through a relative path written with '\', so that its own module
		/// path is in Windows form too, then connects it for setup and for use.
		/// </summary>
		public static AddInHost Load(Dte oDte, string sPath)
		{
			string sFull = Path.GetFullPath(sPath);
			// An absolute path written with '\' would be taken as relative to the current folder
			string sLoad = sFull.StartsWith(Environment.CurrentDirectory + "/") ? Dte.ToWindows(sFull.Substring(Environment.CurrentDirectory.Length + 1)) : sFull;
			lock (sFolders)
			{
				if (sFolders.Count == 0)
					AppDomain.CurrentDomain.AssemblyResolve += ResolveFromAddInFolders;
				sFolders.Add(Path.GetDirectoryName(sFull));
			}
			Assembly oAssembly = Assembly.LoadFrom(sLoad);
			ApplyDllMaps(oAssembly, sFull + ".config");
			Type oConnect = oAssembly.GetTypes().First(t => typeof(IDTExtensibility2).IsAssignableFrom(t));
			string sProgId = oConnect.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().First().Value;
			AddInModel oAddIn = new AddInModel(oDte, oAssembly, sProgId, Path.GetDirectoryName(sFull));
			oDte.AddIns.Add(oAddIn);

			AddInHost oHost = new AddInHost(oAddIn, oConnect);
			Array custom = new object[0];
			// The first start of an add-in sets up its commands and command bars, which the IDE
			// then keeps; it marks that done as the IDE does.
			RegistryKey oPreload = Registry.CurrentUser.CreateSubKey(PreloadAddinState);
			if (!1.Equals(oPreload.GetValue(sProgId)))
			{
				oHost.Connect = oHost.NewConnect();
				oHost.Connect.OnConnection(oDte.Proxy, ext_ConnectMode.ext_cm_UISetup, oAddIn.Proxy, ref custom);
				oHost.Connect.OnDisconnection(ext_DisconnectMode.ext_dm_UISetupComplete, ref custom);
				oPreload.SetValue(sProgId, 1);
			}

			oHost.Connect = oHost.NewConnect();
			oHost.Connect.OnConnection(oDte.Proxy, ext_ConnectMode.ext_cm_Startup, oAddIn.Proxy, ref custom);
			return oHost;
		}

		[DllImport("__Internal")]
		private static extern void mono_dllmap_insert(IntPtr hImage, string sDll, string sFunc, string sTargetDll, string sTargetFunc);
		[DllImport("__Internal")]
		private static extern IntPtr mono_assembly_get_image(IntPtr hAssembly);

		/// <summary>
		/// Mono reads an assembly's dllmap config only when the assembly was loaded through a
		/// path written with '/', so the host applies the config beside the add-in itself.
		/// </summary>
		private static void ApplyDllMaps(Assembly oAssembly, string sConfig)
		{
			if (!File.Exists(sConfig))
				return;
			IntPtr hAssembly = (IntPtr)oAssembly.GetType().GetField("_mono_assembly", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oAssembly);
			IntPtr hImage = mono_assembly_get_image(hAssembly);
			System.Xml.XmlDocument oDoc = new System.Xml.XmlDocument();
			oDoc.Load(sConfig);
			foreach (System.Xml.XmlElement oMap in oDoc.SelectNodes("/configuration/dllmap"))
			{
				string sDll = oMap.GetAttribute("dll");
				mono_dllmap_insert(hImage, sDll.StartsWith("i:") ? sDll.Substring(2) : sDll, null,
					Path.Combine(Path.GetDirectoryName(sConfig), oMap.GetAttribute("target")), null);
			}
		}

		private IDTExtensibility2 NewConnect()
		{
			IDTExtensibility2 oConnect = (IDTExtensibility2)Activator.CreateInstance(mConnectType);
			AddIn.Connect = oConnect;
			return oConnect;
		}

		private static Assembly ResolveFromAddInFolders(object sender, ResolveEventArgs e)
		{
			string sName = new AssemblyName(e.Name).Name + ".dll";
			lock (sFolders)
				foreach (string sFolder in sFolders)
					if (File.Exists(Path.Combine(sFolder, sName)))
						return Assembly.LoadFrom(Path.Combine(sFolder, sName));
			return null;
		}

		public void StartupComplete()
		{
			Array custom = new object[0];
			Connect.OnStartupComplete(ref custom);
		}

		public void Shutdown()
		{
			Array custom = new object[0];
			Connect.OnBeginShutdown(ref custom);
			Connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
		}
	}
}
