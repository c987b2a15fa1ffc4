/*
 * Hosts the add-in inside the development environment. During UI setup it rebuilds a toolbar of
 * eight commands; QueryStatus enables all but Code Finder, and Exec dispatches each by full name to a
 * wizard, gallery, tool window, update dialog, help topic, options page or about box. A background
 * thread calls ReConnectIDEEvents once a second. When the debugger launches a program and the
 * GenerateAcadRx setting is on, the dependency chain of the first startup project is gathered
 * recursively and written as acad.rx in the debug working folder. The settings go through one
 * XmlConfig, on ConfigItems' file, which is saved on shutdown and on disconnection.
 */
namespace ArxAddInWiz7
{
	using System;
	using Microsoft.Win32; 
	using System.Runtime.InteropServices;
	using System.Threading;
	using Thread = System.Threading.Thread;
	using Extensibility;
	using EnvDTE;
	using System.Diagnostics;
	using System.Windows.Forms;
	using System.Drawing;

	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	[GuidAttribute("D1FAB8DB-5FD8-4B11-8750-25E7F183C083"), ProgId("ArxAddInWiz7.Connect")]
	public partial class Connect : IDTExtensibility2, IDTCommandTarget
	{
		public const string LiveUpdateKey  = "[ARX Wizards for AutoCAD 2006]";
		public const string LiveUpdateVersion  = "4, 0, 0, 0";
		public const string AddInCompany = "Autodesk";
		public const string AddInProductName = "ObjectARX Wizards for AutoCAD 2006";
		public const string AddInBaseConfigName = "settings";
		public const string szAddInWiz7 = @"ArxAddInWiz7.xml";
		public const string szClsMethodGroupFile = @"classmethodGroups.xml";
		public const string szLiveUpateInstructionsUrl = @"http://updates.example/liveupdate/devcon.txt";
		public const string szCodeGalleryUrl = @"http://updates.example/liveupdate/CodeGallery.zip";

		/// <summary>
		/// Well-known Win32 virtual-key codes for the left and right Shift, Ctrl and Alt keys.
		/// </summary>
		private const int VK_LSHIFT = 0xA0;
		private const int VK_RSHIFT = 0xA1;
		private const int VK_LCONTROL = 0xA2;
		private const int VK_RCONTROL = 0xA3;
		private const int VK_LMENU = 0xA4;
		private const int VK_RMENU = 0xA5;

		/// <summary>
		/// HTML Help commands; HH_DISPLAY_TOPIC and HH_DISPLAY_INDEX are passed in this class.
		/// </summary>
		private const int HH_DISPLAY_TOPIC  = 0x0000;
		private const int HH_DISPLAY_INDEX  = 0x0002;
		private const int HH_KEYWORD_LOOKUP = 0x000D;
		private const int HH_HELP_CONTEXT   = 0x000F;

		private _DTE mApplicationObject;
		private AddIn mAddInInstance;
		/// <summary>
		/// Created lazily by DisplayAutodeskClassExplorer and then kept, so the tool window is
		/// built only once.
		/// </summary>
		private Window mClassExplorer;
		private object mClassExplorerCtrl;


        /// <summary>
        /// Sequential layout passed by pointer to OleCreatePictureIndirect; the handles are pointer-sized.
        /// </summary>
        internal struct PICTDESC {
            public int cbSizeOfStruct;
            public int picType;
            public IntPtr hbitmap;
            public IntPtr hpal;
            public int reserved;
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="LoadLibrary")]
        public static extern IntPtr LoadLibrary( string moduleName);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="FreeLibrary")]
        public static extern bool FreeLibrary(IntPtr hModule);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="LoadBitmap")]
        public static extern IntPtr LoadBitmap(IntPtr hInstance,IntPtr name);
        [System.Runtime.InteropServices.DllImport("user32.dll")] 
		public static extern short GetKeyState(int nVirtKey);
        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint="DeleteObject")]
        public static extern int DeleteObject(int hObject);
        [System.Runtime.InteropServices.DllImport("olepro32.dll", EntryPoint="OleCreatePictureIndirect", ExactSpelling=false, PreserveSig=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        internal static extern unsafe int OleCreatePictureIndirect(PICTDESC* pictdesc, System.Guid* iidref, bool own, 
            ref stdole.IPictureDisp picdisp_ptr);

        [DllImport("hhctrl.ocx")]
        static extern bool HtmlHelp(IntPtr hwndCaller, string pszFile, int uCommand, IntPtr dwData);
		
		/// <summary>
		/// Built in OnConnection from the same three constants the options tree uses; keys are path
		/// expressions beginning with ".//".
		/// </summary>
		XmlConfigurator.XmlConfig mConfig = null;
		/// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
		public Connect()
		{
		}

		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			mApplicationObject = (_DTE)application;
			mAddInInstance = (AddIn)addInInst;

			mConfig = new XmlConfigurator.XmlConfig(AddInCompany, AddInProductName, AddInBaseConfigName);

			// The toolbar is rebuilt only in the UI setup connect mode, not on every load.
			if(connectMode == ext_ConnectMode.ext_cm_UISetup) 
			{
				Commands commands = mApplicationObject.Commands;
				Microsoft.Office.Core._CommandBars commandBars = (Microsoft.Office.Core._CommandBars)mApplicationObject.CommandBars;
				try 
				{
					// Any older toolbar with the same name is removed first so it is not
					// duplicated; failures here are ignored and the rebuild still runs.
					foreach (Microsoft.Office.Core.CommandBar cb in commandBars)
					{
						if (cb.Name == "ObjectARX AddIn")
						{
							commands.RemoveCommandBar(cb);
						}
					}
				}
				catch 
				{}

				try
				{
					Microsoft.Office.Core.CommandBar tools = commandBars["Tools"];

					Microsoft.Office.Core.CommandBar arxCommand = null;
					Microsoft.Office.Core.CommandBar arxAddInToolBar = (Microsoft.Office.Core.CommandBar)mApplicationObject.Commands.AddCommandBar("ObjectARX AddIn", vsCommandBarType.vsCommandBarTypeToolbar, null, 0);
					arxAddInToolBar.Protection = Microsoft.Office.Core.MsoBarProtection.msoBarNoProtection;

					// Create the new Toolbar
					CreateAddInCommand(arxCommand, arxAddInToolBar, "ArxCmds",			"ObjectARX Commands ...",				111);						
					// Each call passes a short command name, a caption and a number; QueryStatus
					// and Exec match the name prefixed with "ArxAddInWiz7.Connect.". The number
					// 601 is also the bitmap resource loaded for the class explorer tab.
					CreateAddInCommand(arxCommand, arxAddInToolBar, "QuamelioClassExplorer", "Autodesk Class Explorer...",	601);
					CreateAddInCommand(arxCommand, arxAddInToolBar, "CodeGallery",		"Code Gallery...",						115);
					CreateAddInCommand(arxCommand, arxAddInToolBar, "CodeFinder",		"Code Finder...",						116);
					CreateAddInCommand(arxCommand, arxAddInToolBar, "LiveUpdate",		"LiveUpdate...",						120);
					CreateAddInCommand(arxCommand, arxAddInToolBar, "ArxHelp",			"ARX Help...",							117);
					CreateAddInCommand(arxCommand, arxAddInToolBar, "Config",			"AddIn Configuration...",				118);
					CreateAddInCommand(arxCommand, arxAddInToolBar, "AboutBox",			"About ArxAddInWiz7...",				119);
				}
				catch(System.Exception e)
				{
					// A failure while building the toolbar is shown in a message box, and
					// connection continues.
					System.Windows.Forms.MessageBox.Show(e.ToString(), "");
				}

			}
			else
			{
				// Update check runs on every normal load, not during UI setup.
				LiveUpdate();
			}

			// Started in every connect mode; it only ends when OnDisconnection aborts it.
			refreshThread = new Thread (new ThreadStart (RefreshThread));
			refreshThread.Name = "RefreshThreadMain";
			refreshThread.Start();

		}

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref Array custom)
		{
			// Detaches the debugger handler before dropping the reference to it.
			mApplicationObject.Events.DebuggerEvents.OnEnterRunMode -= evtHdlr0;
			evtHdlr0 = null;
			if (refreshThread.IsAlive)
			{
				refreshThread.Abort();
			}

			// Settings are also saved in OnBeginShutdown, so they are written whichever of the two
			// notifications arrives.
			mConfig.Save();
		}

		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification that the collection of Add-ins has changed.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate (ref Array custom)
		{
		}

		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{
			// Both values are unboxed straight to bool, so the store must return booleans for
			// these keys or the cast throws.
			bool update = (bool) mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/ClassExplorer/DisplaysAtLoadTime");
			if (update)
				DisplayAutodeskClassExplorer();

			update = (bool) mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/FirstTime");
			if (update)
			{
				// The flag is cleared before help opens, so this topic appears on the first start
				// only.
				mConfig.SetValueAt(".//Autodesk/Wizards/ObjectARX/FirstTime", false);
				string path = mAddInInstance.SatelliteDllPath;
				// For a satellite path "D:\x\ArxAddInWiz7\1033\r.dll" this keeps "D:\x\", so the
				// help file is expected beside the add-in folder; without that folder name IndexOf
				// returns -1 and Substring throws.
				path = path.Substring(0, path.IndexOf("ArxAddInWiz7"));
				HtmlHelp(IntPtr.Zero, path + "ArxWizardHelp.chm::HTML/HowToUseObjectARXWizard.htm", HH_DISPLAY_TOPIC, IntPtr.Zero);
			}

		}



		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown (ref Array custom)
		{
			mConfig.Save();
		}
		
		/// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
		/// <param term='commandName'>The command to update</param>
		/// <param term='neededText'>Text that is needed for the command.</param>
		/// <param term='status'>The state of the command in the user interface.</param>
		/// <param term='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='Exec' />
		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
			// Only the plain status query is answered; a command name not listed leaves status as
			// the caller passed it.
			if(neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				if(commandName == "ArxAddInWiz7.Connect.ArxCmds")
				{
					status = vsCommandStatus.vsCommandStatusSupported|vsCommandStatus.vsCommandStatusEnabled;
				}
				if (commandName == "ArxAddInWiz7.Connect.QuamelioClassExplorer")
				{	
					status = vsCommandStatus.vsCommandStatusSupported|vsCommandStatus.vsCommandStatusEnabled;
				}
				if (commandName == "ArxAddInWiz7.Connect.CodeGallery")
				{	
					status = vsCommandStatus.vsCommandStatusSupported|vsCommandStatus.vsCommandStatusEnabled;
				}
				if (commandName == "ArxAddInWiz7.Connect.CodeFinder")
				{
					status = vsCommandStatus.vsCommandStatusSupported;
				}
				if (commandName == "ArxAddInWiz7.Connect.LiveUpdate")
				{	
					status = vsCommandStatus.vsCommandStatusSupported|vsCommandStatus.vsCommandStatusEnabled;
				}
				if (commandName == "ArxAddInWiz7.Connect.ArxHelp")
				{	
					status = vsCommandStatus.vsCommandStatusSupported|vsCommandStatus.vsCommandStatusEnabled;
				}
				if (commandName == "ArxAddInWiz7.Connect.Config")
				{	
					status = vsCommandStatus.vsCommandStatusSupported|vsCommandStatus.vsCommandStatusEnabled;
				}
				if (commandName == "ArxAddInWiz7.Connect.AboutBox")
				{	
					status = vsCommandStatus.vsCommandStatusSupported|vsCommandStatus.vsCommandStatusEnabled;
				}
					
			}
		}

		/// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
		/// <param term='commandName'>The command to execute.</param>
		/// <param term='executeOption'>Describes how the command should be run.</param>
		/// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param term='handled'>Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />		
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			// Starts unhandled; only recognized commands under the default execute option set it.
			handled = false;
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				if(commandName == "ArxAddInWiz7.Connect.ArxCmds")
				{
					ArxCmds cmds = new ArxCmds(mApplicationObject);
					// The wizard and the gallery report their own handled result from their Exec.
					handled = cmds.Exec(varIn, varOut);
					return;
				}
				else if (commandName == "ArxAddInWiz7.Connect.QuamelioClassExplorer")
				{	
					DisplayAutodeskClassExplorer();
					handled = true;
					return;
				}
				else if (commandName == "ArxAddInWiz7.Connect.CodeGallery")
				{	
					CodeGallery galery = new CodeGallery(mApplicationObject);
					handled = galery.Exec(varIn, varOut);
					return;
				}
				else if (commandName == "ArxAddInWiz7.Connect.CodeFinder")
				{
					CodeFinder codeFinder = new CodeFinder( mApplicationObject );
					handled = codeFinder.Exec( varIn, varOut );
					return;
				}
				else if (commandName == "ArxAddInWiz7.Connect.LiveUpdate")
				{	
					handled = true;
					RunLiveUpdate();
					return;
				}
				else if (commandName == "ArxAddInWiz7.Connect.ArxHelp")
				{	
					handled = true;
					String configName = "Autodesk/Wizards/ObjectARX/Helps/First";

					// High bit of GetKeyState means the key is down. Shift picks the second help
					// file and Ctrl the third; Shift wins when both are held.
					if (((GetKeyState(VK_LSHIFT) & 0x8000) != 0) || ((GetKeyState(VK_RSHIFT) & 0x8000) != 0))
						configName = "Autodesk/Wizards/ObjectARX/Helps/Second";
					else if (((GetKeyState(VK_LCONTROL) & 0x8000) != 0) || ((GetKeyState(VK_RCONTROL) & 0x8000) != 0))
						configName = "Autodesk/Wizards/ObjectARX/Helps/Third";

					ConfigItemsLib.ConfigItems configIt = new ConfigItemsLib.ConfigItems();
					String strVal = configIt.GetConfigItem(configName);
					// With no help file configured, the user picks one and it is saved for later
					// calls. Cancelling ends the command without showing help.
					if ((strVal == null) || (strVal == ""))
					{
						MessageBox.Show("No help file configured. Please specify help file to use!"); 
						OpenFileDialog dlgOpen = new OpenFileDialog();
						dlgOpen.Multiselect = false;
						dlgOpen.CheckFileExists = true;
						dlgOpen.FileName = "arxref.chm";
						dlgOpen.DefaultExt = "chm";
						dlgOpen.AddExtension = true;
						dlgOpen.Title = "Please select ObjectARX .chm help file.";
						DialogResult dlgResult = dlgOpen.ShowDialog();
						if (dlgResult != DialogResult.OK)
							return;

						configIt.SetConfigItem(configName, "", dlgOpen.FileName);
						configIt.SaveConfigXMLFile();
						strVal = dlgOpen.FileName;
					}
					try
					{
						String activeText = "";
						Document document = mApplicationObject.ActiveDocument;
						if (document != null && document.Type == "Text")
						{
							TextSelection txtSelection = (TextSelection)document.Selection;
							if (txtSelection != null)
							{
								activeText = txtSelection.Text.Trim();
								// With no selection, the word under the caret is selected to read
								// it, and the caret is then put back where it was.
								if ((activeText == null) || (activeText == ""))
								{
									VirtualPoint oPoint = txtSelection.ActivePoint;
									int nCurrentPos = oPoint.AbsoluteCharOffset;
									txtSelection.WordLeft(false, 1);
									txtSelection.WordRight(true, 1);
									activeText = txtSelection.Text.Trim();
									txtSelection.MoveToAbsoluteOffset(nCurrentPos, false);
								}
							}
						}
						if ((activeText == null) || (activeText == ""))
						{
							HtmlHelp(IntPtr.Zero, strVal, HH_DISPLAY_TOPIC, IntPtr.Zero);
						}
						else
						{
							// The keyword goes to HtmlHelp as a null-terminated ANSI string in
							// unmanaged memory. The buffer is one byte longer than the text to
							// hold the terminator, and is freed once the call returns.
							byte[] buffer = System.Text.Encoding.ASCII.GetBytes(activeText);
							IntPtr tmpPtr = Marshal.AllocCoTaskMem(buffer.GetLength(0)+1);
							for (int i = 0; i < buffer.GetLength(0); i++)
								Marshal.WriteByte(tmpPtr, i, buffer[i]);
							Marshal.WriteByte(tmpPtr, buffer.GetLength(0), 0);
							HtmlHelp(IntPtr.Zero, strVal, HH_DISPLAY_INDEX, tmpPtr);
							Marshal.FreeCoTaskMem(tmpPtr);
						}
					}
					catch(Exception e)
					{
						MessageBox.Show(e.ToString());
					}
					return;
				}
				else if (commandName == "ArxAddInWiz7.Connect.Config")
				{	
					handled = true;
					mApplicationObject.ExecuteCommand("Tools.Options", "");
					return;
				}
				else if (commandName == "ArxAddInWiz7.Connect.AboutBox")
				{	
					handled = true;
					AboutBox about = new AboutBox();
					about.mPath = mAddInInstance.SatelliteDllPath;
					// The extra -1 also drops the backslash before the folder name, so
					// "D:\x\ArxAddInWiz7\..." gives "D:\x".
					about.mPath = about.mPath.Substring(0,about.mPath.IndexOf("ArxAddInWiz7")-1);
					about.ShowDialog();
					about.Dispose();
					return;
				}
			}
		}
		protected void DisplayAutodeskClassExplorer()
		{
			// The first call creates the tool window, sets its tab icon and initializes the hosted
			// control; later calls only show and focus it.
			if (mClassExplorer == null)
			{
				mClassExplorer = mApplicationObject.Windows.CreateToolWindow(mAddInInstance, "QuamelioClassExplorer.ClassExplorerCtrl", "Autodesk Class Explorer",
					"{2A1D25A7-5B8A-4db2-8FCC-7BD4160E18C8}", ref mClassExplorerCtrl);
				
				IntPtr instance = LoadLibrary(mAddInInstance.SatelliteDllPath);
				// Loads bitmap resource 601 from the satellite DLL; the managed Bitmap copy is
				// made before FreeLibrary unloads the module.
				IntPtr bitmap = LoadBitmap(instance, (IntPtr)601);

				Bitmap pic = System.Drawing.Image.FromHbitmap(bitmap);
				FreeLibrary(instance);

				stdole.IPictureDisp icon = null;
				CreateIPictureDispFromBitmap(ref icon, ref pic);

				mClassExplorer.SetTabPicture(icon);
				Object[ ] args;
				args = new Object [2];
				args[0] = mApplicationObject;
				args[1] = mAddInInstance.SatelliteDllPath;
				
				// LoadClassExplorer is called by reflection on the hosted control, with the DTE
				// and the satellite DLL path as arguments.
				mClassExplorerCtrl.GetType( ).InvokeMember(
					"LoadClassExplorer",
					System.Reflection.BindingFlags.InvokeMethod,
					null,
					mClassExplorerCtrl,
					args);
			}

			mClassExplorer.Visible = true;
			mClassExplorer.SetFocus();
		}

		/// <summary>
		/// Adds the named command, or finds it when it already exists, and puts its control on the
		/// toolbar, and on the menu when one is given. The bitmap comes from the satellite DLL.
		/// </summary>
		protected void CreateAddInCommand(Microsoft.Office.Core.CommandBar menu, Microsoft.Office.Core.CommandBar toolbar, string name, string caption, int bitmapId)
		{
			Commands commands = mApplicationObject.Commands;
			Command command = null;
			try
			{
				// Lookup by full name throws when the command does not exist
				command = commands.Item("ArxAddInWiz7.Connect." + name, 0);
			}
			catch
			{}

			if (command == null)
			{
				object[] contextGUIDS = new object[] { };
				command = commands.AddNamedCommand(mAddInInstance, name, caption, caption, false, bitmapId, ref contextGUIDS,
					(int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled);
			}

			command.AddControl(toolbar, toolbar.Controls.Count + 1);
			if (menu != null)
				command.AddControl(menu, menu.Controls.Count + 1);
		}

		/// <summary>
		/// Makes an IPictureDisp of the bitmap through PICTDESC and OleCreatePictureIndirect.
		/// </summary>
		protected void CreateIPictureDispFromBitmap(ref stdole.IPictureDisp picture, ref Bitmap bitmap)
		{
			PICTDESC pictDesc = new PICTDESC();
			pictDesc.cbSizeOfStruct = Marshal.SizeOf(typeof(PICTDESC));
			pictDesc.picType = 1; // PICTYPE_BITMAP
			pictDesc.hbitmap = bitmap.GetHbitmap();
			pictDesc.hpal = IntPtr.Zero;

			System.Guid iid = typeof(stdole.IPictureDisp).GUID;
			unsafe
			{
				OleCreatePictureIndirect(&pictDesc, &iid, true, ref picture);
			}
		}

		protected void RunLiveUpdate()
		{
			ArxAddInWiz7.Web.LiveUpdateDlg liveUpdate = new ArxAddInWiz7.Web.LiveUpdateDlg();
			liveUpdate.Show();
			// The parent is assigned after Show, and then the dialog is brought to the front.
			liveUpdate.Parent = Control.FromHandle((IntPtr)mApplicationObject.MainWindow.HWnd);
			liveUpdate.BringToFront();
		}

		protected void LiveUpdate()
		{
			// Decides whether to open the update dialog from the stored Active, Frequency,
			// LastDate and LastTry values, at most once per day.
			string active = (string) mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/Active");
			bool update = active.ToLower() == "on";
			DateTime dtToday = System.DateTime.Today;
			
			DateTime lastDate = (DateTime) mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/LastDate");
			DateTime lastTry = (DateTime) mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/LastTry");

			// Once today's attempt is recorded, neither the prompt nor the check repeats until the
			// next day.
			if (lastTry == dtToday)
				return;

			int frequency = (int) mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/Frequency");
			System.TimeSpan ts = dtToday - lastDate;

			// After more than 180 days the user is asked; answering yes forces a check by setting
			// update and lowering frequency to one day.
			if (ts.TotalDays > 180)
			{
				if (System.Windows.Forms.MessageBox.Show("It's been 6 months since you last updated the Wizards - would you like to see if there is an update available now?", "LiveUpdate",
					System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
				{
					update = true;
					frequency = 1;
				}
			}
			
			// Example: Active "On", Frequency 7 and LastDate 10 days ago give 10 >= 7, so LastTry
			// is stored as today's date in MM/dd/yyyy form and the dialog opens. LastDate is not
			// changed here.
			if (update && ts.TotalDays >= frequency)
			{
				System.Globalization.DateTimeFormatInfo dtFormat = new System.Globalization.DateTimeFormatInfo();
				dtFormat.ShortDatePattern = "MM/dd/yyyy";
				mConfig.SetValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/LastTry", System.DateTime.Today.ToString("d", dtFormat));

				RunLiveUpdate();
			}

		}

		protected bool IsArxDbxApplication(Project prj)
		{
			// Only projects of this kind are cast to a VC project below; any other kind is not
			// treated as a plugin.
			if (prj.Kind != "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}")
				return false;

			Microsoft.VisualStudio.VCProjectEngine.VCProject vcProj = (Microsoft.VisualStudio.VCProjectEngine.VCProject)prj.Object;
            // Only the first configuration is inspected, whichever one is active.
            Microsoft.VisualStudio.VCProjectEngine.VCConfiguration vcCfg = (Microsoft.VisualStudio.VCProjectEngine.VCConfiguration)((Microsoft.VisualStudio.VCProjectEngine.IVCCollection)vcProj.Configurations).Item(1);
			Microsoft.VisualStudio.VCProjectEngine.VCCLCompilerTool compilerTool = (Microsoft.VisualStudio.VCProjectEngine.VCCLCompilerTool)((Microsoft.VisualStudio.VCProjectEngine.IVCCollection)vcCfg.Tools).Item("VCCLCompilerTool");
			// A project counts as a plugin when its compiler defines contain _ACRXAPP or _DBXAPP.
			if( compilerTool.PreprocessorDefinitions.IndexOf("_ACRXAPP") == -1
					&& compilerTool.PreprocessorDefinitions.IndexOf("_DBXAPP") == -1 )
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Builds a CRLF-separated list of primary outputs in load order. It walks the solution's
		/// build dependencies depth-first, so each dependency is listed before the project that
		/// requires it.
		/// </summary>
		protected string GetDependancies(Project prj, string listDep)
		{
			// A non-plugin project adds nothing, and its dependencies are not followed.
			if (!IsArxDbxApplication(prj))
				return listDep;

			string configName = prj.ConfigurationManager.ActiveConfiguration.ConfigurationName;
			Microsoft.VisualStudio.VCProjectEngine.VCProject vcProj = (Microsoft.VisualStudio.VCProjectEngine.VCProject)prj.Object;
            Microsoft.VisualStudio.VCProjectEngine.VCConfiguration vcCfg = (Microsoft.VisualStudio.VCProjectEngine.VCConfiguration)((Microsoft.VisualStudio.VCProjectEngine.IVCCollection)vcProj.Configurations).Item(configName);
			if (vcCfg == null)
				return null;

			BuildDependencies dep = prj.DTE.Solution.SolutionBuild.BuildDependencies;
			// The build dependency collection is 1-based; only the entry for this project is
			// expanded.
			for (int i=1; i <= dep.Count; i++)
			{
				BuildDependency oneProj = dep.Item(i);
				if (oneProj.Project.UniqueName != prj.UniqueName)
					continue;

				System.Array requiredProjects = (System.Array) oneProj.RequiredProjects;
				for (int j=0; j < requiredProjects.Length; j++)
				{
					Project requiredProject = (Project) requiredProjects.GetValue(j);
					// Example: if A requires B and B requires C, the result is
					// "outC\r\noutB\r\noutA\r\n".
					listDep = GetDependancies(requiredProject, listDep);
				}
			}

			// A substring search skips outputs already listed, so a project reached by two paths
			// appears once.
			if (listDep.IndexOf(vcCfg.PrimaryOutput) == -1)
				listDep += vcCfg.PrimaryOutput + "\r\n";

			return listDep;
		}

		DebuggerEvents debuggerEvents = null;
		_dispDebuggerEvents_OnEnterRunModeEventHandler evtHdlr0 = null;
		public delegate void RunRefreshThread();
		Thread refreshThread = null;

		public void OnEnterRunMode(dbgEventReason Reason)
		{
			// Only a program launch matters; other run-mode transitions are ignored.
			if (Reason != dbgEventReason.dbgEventReasonLaunchProgram)
				return;

			bool create = (bool) mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/GenerateAcadRx");
			if (!create)
				return;

			CreateAcadRx();
		}

		protected void CreateAcadRx()
		{
			// The launched program is the startup project's, so the first startup project is the root.
			System.Array arr = (System.Array) mApplicationObject.Solution.SolutionBuild.StartupProjects;
			Project prj = mApplicationObject.Solution.Projects.Item(arr.GetValue(0));
			string list = GetDependancies(prj, "");
			// An empty list means the root project is not a plugin, so no file is written.
			if (list == "")
				return;

			string configName = prj.ConfigurationManager.ActiveConfiguration.ConfigurationName;
			Microsoft.VisualStudio.VCProjectEngine.VCProject vcProj = (Microsoft.VisualStudio.VCProjectEngine.VCProject)prj.Object;
            Microsoft.VisualStudio.VCProjectEngine.VCConfiguration vcCfg = (Microsoft.VisualStudio.VCProjectEngine.VCConfiguration)((Microsoft.VisualStudio.VCProjectEngine.IVCCollection)vcProj.Configurations).Item(configName);
            Microsoft.VisualStudio.VCProjectEngine.VCDebugSettings debugSettings = (Microsoft.VisualStudio.VCProjectEngine.VCDebugSettings)vcCfg.DebugSettings;

			string workingPath = debugSettings.WorkingDirectory as string;
			// With no working directory set, the solution's folder is used: "C:\w\s.sln" gives
			// "C:\w".
			if (workingPath == null || workingPath == "")
			{
				workingPath = mApplicationObject.Solution.FullName;
				workingPath = workingPath.Substring(0, workingPath.LastIndexOf('\\'));
			}

			// ASCII gives one byte per character, so list.Length equals the byte count;
			// File.Create overwrites any existing acad.rx.
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(list);
			System.IO.FileStream fs = System.IO.File.Create( workingPath + "\\acad.rx");
			fs.Write(bytes, 0, list.Length);
			fs.Close();
		}


		/// <summary>
		/// Each call removes the debugger handler before adding it back, so running this every
		/// second from the refresh thread never leaves it registered twice.
		/// </summary>
		private void ReConnectIDEEvents()
		{
			if (debuggerEvents == null)
			{
				debuggerEvents = mApplicationObject.Events.DebuggerEvents;
				evtHdlr0 = new _dispDebuggerEvents_OnEnterRunModeEventHandler(OnEnterRunMode);
			}

			debuggerEvents.OnEnterRunMode -= evtHdlr0;
			debuggerEvents.OnEnterRunMode += evtHdlr0;
		}

		/// <summary>
		/// Loops for the add-in's lifetime, calling ReConnectIDEEvents every second; exceptions are
		/// traced and the loop continues.
		/// </summary>
		private void RefreshThread()
		{
			while (true)
			{
				try
				{
					ReConnectIDEEvents();
				}
				catch
				{
					Trace.WriteLine("Exception: RefreshThread");
				}
				System.Threading.Thread.Sleep(1000);
			}
		}
    }
}
