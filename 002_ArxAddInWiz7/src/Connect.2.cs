using System;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using System.Resources;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.VisualStudio.VCProjectEngine;
using Extensibility;
using EnvDTE;

namespace ArxAddInWiz7
{
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
    [GuidAttribute("D1FAB8DB-5FD8-4B11-8750-25E7F183C083"), ProgId("ArxAddInWiz7.Connect")]
    public partial class Connect : IDTExtensibility2, IDTCommandTarget
	{
        /// <summary>
        /// Key and version string in the form used for update checks.
        /// </summary>
        public const string LiveUpdateKey = "[ARX Wizards for AutoCAD 2005]";
        public const string LiveUpdateVersion = "3, 0, 0, 0";

        private _DTE mApplicationObject;
		private AddIn mAddInInstance;
        private Window mClassExplorer;
        private Object mClassExplorerCtrl;
        [DllImport("kernel32.dll")]
        public static extern int LoadLibrary( 
            [MarshalAs(UnmanagedType.LPStr)]string moduleName
            );
    
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(int hModule);
        
        [DllImport("user32.dll")]
        public static extern int LoadBitmap(int hInstance, IntPtr name);

        /// <summary>
        /// Sequential layout so the fields line up with the native picture description struct
        /// passed to OleCreatePictureIndirect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct PICTDESC
        {
            public int cbSizeOfStruct;
            public int picType;
            public int hbitmap;
            public int hpal;
            public int reserved;
        }
        [DllImport("olepro32.dll")]
        unsafe internal static extern int OleCreatePictureIndirect(
            PICTDESC* pictdesc,
            Guid* iidref,
            bool own,
            [Out, MarshalAs(UnmanagedType.Interface)] ref stdole.IPictureDisp picdisp_ptr);

        [DllImport("user32.dll")]
        public static extern short GetKeyState(int nVirtKey);
        /// <summary>
        /// Virtual-key codes for the left and right modifier keys, read through GetKeyState.
        /// </summary>
        const int VK_LSHIFT = 160;
        const int VK_RSHIFT = 161;
        const int VK_LCONTROL = 162;
        const int VK_RCONTROL = 163;
        const int VK_LMENU = 164;
        const int VK_RMENU = 165;
        [DllImport("gdi32.dll")]
        public static unsafe extern int DeleteObject(int hObject);

        [DllImport("Hhctrl.ocx")]
        private static extern bool HtmlHelp(IntPtr hwndCaller, String pszFile, int uCommand, int dwData);
        const int HH_DISPLAY_TOPIC = 0x0000;
        const int HH_DISPLAY_INDEX = 0x0002;
        const int HH_KEYWORD_LOOKUP = 0x000D;
        const int HH_HELP_CONTEXT = 0x000F;
		
		/// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
		public Connect()
		{
		}
		
		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
		{
			mApplicationObject = (_DTE)application;
			mAddInInstance = (AddIn)addInInst;
			// The toolbar is rebuilt only during UI setup. Any existing "ObjectARX AddIn" bar is
			// removed first so a repeat setup does not leave duplicates.
			if (connectMode == Extensibility.ext_ConnectMode.ext_cm_UISetup)
			{
                Commands commands = mApplicationObject.Commands;
				_CommandBars commandBars = mApplicationObject.CommandBars;

                try
                {
                    foreach (CommandBar cb in commandBars)
                        if (cb.Name == "ObjectARX AddIn")
                            commands.RemoveCommandBar(cb);
                }
                catch
                {
                }

				try
				{
                    CommandBar menu = commandBars["Tools"];
                    CommandBar commandbarRx = null;
                    CommandBar menuBar =
                        (CommandBar)mApplicationObject.Commands.AddCommandBar("ObjectARX AddIn",
                        vsCommandBarType.vsCommandBarTypeToolbar, commandbarRx, (int)0);
                    menuBar.Protection = MsoBarProtection.msoBarNoProtection;

                    // The trailing number is the bitmap resource id in the satellite DLL for each
                    // button; the class explorer uses 601, the same id loaded for its tab picture.
                    CreateAddInCommand(commandbarRx, menuBar, "ArxCmds", "ObjectARX Commands ...", 111);
                    CreateAddInCommand(commandbarRx, menuBar, "QuamelioClassExplorer", "Autodesk Class Explorer...", 601);
				    CreateAddInCommand(commandbarRx, menuBar, "CodeGallery", "Code Gallery...", 115);
				    CreateAddInCommand(commandbarRx, menuBar, "CodeFinder", "Code Finder...", 116);
                    CreateAddInCommand(commandbarRx, menuBar, "LiveUpdate", "LiveUpdate...", 120);
                    CreateAddInCommand(commandbarRx, menuBar, "ArxHelp", "ARX Help...", 117);
                    CreateAddInCommand(commandbarRx, menuBar, "Config", "AddIn Configuration...", 118);
                    CreateAddInCommand(commandbarRx, menuBar, "AboutBox", "About ArxAddInWiz7...", 119);
				}
				catch(System.Exception e)
				{
					MessageBox.Show(e.ToString(),"");
				}
			}
            else
            {
                // Update check runs on every normal load, not during UI setup.
                LiveUpdate();
            }
            // The refresh thread is started in every connect mode. OnDisconnection aborts it and
            // also detaches evtHdlr0.
            refreshThread = new System.Threading.Thread(RefreshThread);
            refreshThread.Name = "RefreshThreadMain";
            refreshThread.Start();
		}
		
		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref System.Array custom)
		{
            ((_dispDebuggerEvents_Event)mApplicationObject.Events.DebuggerEvents).OnEnterRunMode -= this.evtHdlr0;
            evtHdlr0 = null;
            if (refreshThread.IsAlive) refreshThread.Abort();
		}
		
		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification that the collection of Add-ins has changed.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref System.Array custom)
		{
		}
		
		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref System.Array custom)
		{
            ConfigItemsLib.ConfigItems configIt = new ConfigItemsLib.ConfigItems();
            String strVal = configIt.GetConfigItem("Autodesk/Wizards/ObjectARX/ClassExplorer/DisplaysAtLoadTime");
            // Boolean.Parse throws if the item is missing or not "True"/"False", which would abort
            // the rest of startup.
            Boolean autodeskClassExplorerDisplaysAtLoadTime = Boolean.Parse(strVal);
            if (autodeskClassExplorerDisplaysAtLoadTime)
                DisplayAutodeskClassExplorer();

            strVal = configIt.GetConfigItem("Autodesk/Wizards/ObjectARX/FirstTime", "", "True");
            Boolean isFirstTime = Boolean.Parse(strVal);

            if (isFirstTime)
            {
                // The flag is cleared before the help opens, so the welcome topic appears only
                // once even if opening it fails.
                configIt.SetConfigItem("Autodesk/Wizards/ObjectARX/FirstTime", "", "False");
                string strPath = mAddInInstance.SatelliteDllPath;
                // The help file is taken to sit in the folder that contains the ArxAddInWiz7
                // directory; the substring keeps the trailing separator.
                strPath = strPath.Substring(0, strPath.IndexOf("ArxAddInWiz7"));
                HtmlHelp(IntPtr.Zero, strPath + "ArxWizardHelp.chm::HTML/HowToUseObjectARXWizard.htm", HH_DISPLAY_TOPIC, 0);

            }

        }
		
		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref System.Array custom)
		{
		}
		
		/// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
		/// <param term='commandName'>The name of the command to determine state for.</param>
		/// <param term='neededText'>Text that is needed for the command.</param>
		/// <param term='status'>The state of the command in the user interface.</param>
		/// <param term='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='Exec' />
		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
			// Only the status query is answered. CodeGallery and CodeFinder are reported supported
			// but not enabled.
			if(neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				if(commandName == "ArxAddInWiz7.Connect.ArxCmds")
				{
					status = vsCommandStatus.vsCommandStatusEnabled|vsCommandStatus.vsCommandStatusSupported;
				}
                if (commandName == "ArxAddInWiz7.Connect.QuamelioClassExplorer")
				{
					status = vsCommandStatus.vsCommandStatusEnabled|vsCommandStatus.vsCommandStatusSupported;
				}
                if (commandName == "ArxAddInWiz7.Connect.CodeGallery")
				{
					status = vsCommandStatus.vsCommandStatusSupported;
				}
                if (commandName == "ArxAddInWiz7.Connect.CodeFinder")
                {
                    status = vsCommandStatus.vsCommandStatusSupported;
                }
                if (commandName == "ArxAddInWiz7.Connect.LiveUpdate")
                {
                    status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
                }
                if (commandName == "ArxAddInWiz7.Connect.ArxHelp")
                {
                    status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
                }
                if (commandName == "ArxAddInWiz7.Connect.Config")
                {
                    status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
                }
                if (commandName == "ArxAddInWiz7.Connect.AboutBox")
                {
                    status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
                }
			}
		}
		
		/// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
		/// <param term='commandName'>The name of the command to execute.</param>
		/// <param term='executeOption'>Describes how the command should be run.</param>
		/// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param term='handled'>Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			handled = false;
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
            {
                if (commandName == "ArxAddInWiz7.Connect.ArxCmds")
                {
                    ArxCmds arxCmds = new ArxCmds(mApplicationObject);
                    handled = arxCmds.Exec(varIn, varOut);
                    return;
                }
                if (commandName == "ArxAddInWiz7.Connect.QuamelioClassExplorer")
                {
                    DisplayAutodeskClassExplorer();
                    handled = true;
                    return;
                }
                if (commandName == "ArxAddInWiz7.Connect.CodeGallery")
                {
				    CodeGallery codeGallery = new CodeGallery( mApplicationObject );
				    handled = codeGallery.Exec( varIn, varOut );
				    return;
                }
                if (commandName == "ArxAddInWiz7.Connect.CodeFinder")
                {
                    CodeFinder codeFinder = new CodeFinder( mApplicationObject );
                    handled = codeFinder.Exec( varIn, varOut );
                    return;
                }
                if (commandName == "ArxAddInWiz7.Connect.LiveUpdate")
                {
                    handled = true;
                    RunLiveUpdate();
                    return;
                }
                if (commandName == "ArxAddInWiz7.Connect.ArxHelp")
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
                            HtmlHelp(IntPtr.Zero, strVal, (int)HH_DISPLAY_TOPIC, 0);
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
                            HtmlHelp(IntPtr.Zero, strVal, (int)HH_DISPLAY_INDEX, (int)tmpPtr);
                            Marshal.FreeCoTaskMem(tmpPtr);
                        }
                    }
                    catch(Exception e)
                    {
                        MessageBox.Show(e.ToString());
                    }
                    return;
                }
                if (commandName == "ArxAddInWiz7.Connect.Config")
                {
                    handled = true;
                    mApplicationObject.ExecuteCommand("Tools.Options", "");
                    return;
                }
                if (commandName == "ArxAddInWiz7.Connect.AboutBox")
                {
                    handled = true;
                    AboutBox dlg = new AboutBox();
                    dlg.mPath = mAddInInstance.SatelliteDllPath;
                    // The -1 also drops the separator before ArxAddInWiz7, so mPath ends without a
                    // trailing backslash.
                    dlg.mPath = dlg.mPath.Substring(0, dlg.mPath.IndexOf("ArxAddInWiz7")-1);
                    dlg.ShowDialog();
                    dlg.Dispose();
                    return;
                }
            }
        }

        /// <summary>
        /// Creates the tool window once and reuses it afterwards, so its control and tab picture
        /// are set up only on the first call.
        /// </summary>
        protected void DisplayAutodeskClassExplorer()
        {
            if (mClassExplorer == null)
            {
                mClassExplorer = mApplicationObject.Windows.CreateToolWindow( 
                    mAddInInstance, "QuamelioClassExplorer.ClassExplorerCtrl", "Autodesk Class Explorer", 
                    "{2A1D25A7-5B8A-4db2-8FCC-7BD4160E18C8}", ref mClassExplorerCtrl);
                    
                int hInstResource = LoadLibrary(mAddInInstance.SatelliteDllPath);
                // Loads bitmap 601 from the satellite DLL; the Bitmap copy is made before the
                // library is freed.
                int hBitmap = LoadBitmap(hInstResource, (IntPtr)601);
                Bitmap bmp = Bitmap.FromHbitmap((IntPtr)hBitmap); 
                FreeLibrary(hInstResource);

                stdole.IPictureDisp pictDisp = null;
                CreateIPictureDispFromBitmap(ref pictDisp, ref bmp);
                mClassExplorer.SetTabPicture(pictDisp);
                // LoadClassExplorer is called by reflection with the DTE and the satellite DLL
                // path.
                Object[] ApplicationParams= {mApplicationObject, mAddInInstance.SatelliteDllPath};
                mClassExplorerCtrl.GetType().InvokeMember("LoadClassExplorer", 
                    BindingFlags.InvokeMethod, 
                    null, mClassExplorerCtrl, ApplicationParams);
            }

            mClassExplorer.Visible = true;
            mClassExplorer.SetFocus();
        }
        
        protected void RunLiveUpdate()
        {
            Web.LiveUpdateDlg liveUpdateDlg = new ArxAddInWiz7.Web.LiveUpdateDlg();
            liveUpdateDlg.Show();
            // Parents the dialog to the main IDE window so it shows in front of it.
            Control vsHWnd = Control.FromHandle((IntPtr)mApplicationObject.MainWindow.HWnd);
            liveUpdateDlg.Parent = vsHWnd;
            liveUpdateDlg.BringToFront();
        }
        
        /// <summary>
        /// Offers an update check at most once a day, counting from LastTry. Past 180 days since
        /// LastDate the user is asked, and a yes forces the check on with a frequency of one day.
        /// Example: LastDate 200 days ago and LastTry yesterday, answering yes, runs the check.
        /// </summary>
        protected void LiveUpdate()
        {
            ConfigItemsLib.ConfigItems configIt = new ConfigItemsLib.ConfigItems();
            
            String strVal = configIt.GetConfigItem("Autodesk/Wizards/ObjectARX/LiveUpdate/Active");
            Boolean liveUpdateActive = strVal.ToLower() == "on";
            DateTime todayDate = DateTime.Now.Date;

            String lastDateVal = configIt.GetConfigItem("Autodesk/Wizards/ObjectARX/LiveUpdate/LastDate");
            IFormatProvider en_US = new System.Globalization.CultureInfo("en-US", true);
            // Dates are parsed as en-US so stored values such as 03/04/2005 read the same on any
            // locale. A missing or malformed value throws.
            DateTime lastUpdateDate = DateTime.Parse(lastDateVal, en_US, System.Globalization.DateTimeStyles.NoCurrentDateDefault);

            String lastTryVal = configIt.GetConfigItem("Autodesk/Wizards/ObjectARX/LiveUpdate/LastTry");
            DateTime lastTryDate = DateTime.Parse(lastTryVal, en_US, System.Globalization.DateTimeStyles.NoCurrentDateDefault);

            if (lastTryDate == todayDate)
                return;

            strVal = configIt.GetConfigItem("Autodesk/Wizards/ObjectARX/LiveUpdate/Frequency");
            int frequency = int.Parse(strVal);
            
            TimeSpan spanYesToNow = todayDate - lastUpdateDate;
            if (spanYesToNow.TotalDays > 180)
            {
                if (MessageBox.Show("It's been 6 months since you last updated the Wizards - would you like to see if there is an update available now?", 
                    "LiveUpdate", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    liveUpdateActive = true;
                    frequency = 1;
                }
            }
            if (liveUpdateActive && spanYesToNow.TotalDays >= frequency)
            {
                DateTimeFormatInfo blackFormat = new DateTimeFormatInfo(); 
                // Writes LastTry as MM/dd/yyyy to match the en-US parsing above. LastDate is not
                // updated here.
                blackFormat.ShortDatePattern = "MM/dd/yyyy"; 
                configIt.SetConfigItem("Autodesk/Wizards/ObjectARX/LiveUpdate/LastTry", "", (DateTime.Today.ToString("d", blackFormat)));
                RunLiveUpdate();
            }
        }

        /// <summary>
        /// True only for Visual C++ projects whose first configuration defines _ACRXAPP or _DBXAPP.
        /// </summary>
        protected bool IsArxDbxApplication(Project prj)
        {
            if (prj.Kind != "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}")
                return false;
            
            VCProject vcPrj = (VCProject)prj.Object;
            VCConfiguration vcConf = (VCConfiguration)((IVCCollection)vcPrj.Configurations).Item(1);
            VCCLCompilerTool vcCL = (VCCLCompilerTool)((IVCCollection)vcConf.Tools).Item("VCCLCompilerTool");
            if (vcCL.PreprocessorDefinitions.IndexOf("_ACRXAPP") == -1 && vcCL.PreprocessorDefinitions.IndexOf("_DBXAPP") == -1)
            {
                return false;
            }
        
            return true;
        }

        /// <summary>
        /// Adds the active-configuration output of prj and of the ARX/DBX projects it depends on to
        /// listDep, one per line. Dependencies are added before prj itself, and each output is
        /// added only once. A project that is not ARX/DBX is skipped along with its dependencies.
        /// Returns null when the active configuration is not found.
        /// </summary>
        protected string GetDependancies(Project prj, string listDep)
        {
            if (!IsArxDbxApplication(prj))
                return listDep;

            string activeConfigName = prj.ConfigurationManager.ActiveConfiguration.ConfigurationName;

            VCProject vcPrj = (VCProject)prj.Object;
            VCConfiguration vcConf = (VCConfiguration)((IVCCollection)vcPrj.Configurations).Item(activeConfigName);
            if (vcConf == null)
                return null;

            BuildDependencies projDep = ((Solution)((_DTE)prj.DTE).Solution).SolutionBuild.BuildDependencies;
            for( int i = 1; i <= projDep.Count; ++i )
            {
                BuildDependency prjDep = projDep.Item(i);
                if( prjDep.Project.UniqueName != prj.UniqueName )
                    continue;

                Array arrReq = (Array)prjDep.RequiredProjects;
                
                for (int j = 0; j < arrReq.Length; j++)
                {
                    Project reqProject = (Project)arrReq.GetValue(j);
                    listDep = GetDependancies(reqProject, listDep);
                }
            }
            if (listDep.IndexOf(vcConf.PrimaryOutput) == -1)
                listDep = listDep + vcConf.PrimaryOutput + "\r\n";
    
            return listDep;
        }

        private DebuggerEvents debuggerEvents = null; 
        private _dispDebuggerEvents_OnEnterRunModeEventHandler evtHdlr0 = null;
        /// <summary>
        /// Only a plain Go into run mode writes the load list, and only when GenerateAcadRx is set.
        /// </summary>
        public void OnEnterRunMode(dbgEventReason Reason)
        {
            if (Reason != dbgEventReason.dbgEventReasonGo)
                return;
            ConfigItemsLib.ConfigItems configIt = new ConfigItemsLib.ConfigItems();
            String strVal = configIt.GetConfigItem("Autodesk/Wizards/ObjectARX/GenerateAcadRx");
            Boolean generateAcadRx = Boolean.Parse(strVal);
            if (!generateAcadRx)
                return;

            CreateAcadRx();
        }

        /// <summary>
        /// Writes acad.rx into the debug working directory of the first selected project, falling
        /// back to the solution folder. No file is written when the list is empty.
        /// </summary>
        protected void CreateAcadRx()
        {
            Array arrPrj = (Array)mApplicationObject.ActiveSolutionProjects;
            Project prj = (Project)arrPrj.GetValue(0);
            string listDep = GetDependancies(prj, "");
            if( listDep == "" )
                return;

            string activeConfigName = prj.ConfigurationManager.ActiveConfiguration.ConfigurationName;

            VCProject vcPrj = (VCProject)prj.Object;
            VCConfiguration vcConf = (VCConfiguration)((IVCCollection)vcPrj.Configurations).Item(activeConfigName);
            VCDebugSettings vcDebugSettings = (VCDebugSettings)vcConf.DebugSettings;

            string workingDir = vcDebugSettings.WorkingDirectory;
            if (workingDir == null || workingDir == "")
            {
                workingDir = ((_Solution)mApplicationObject.Solution).FullName;
                workingDir = workingDir.Substring(0, workingDir.LastIndexOf('\\'));
            }

            // ASCII gives one byte per character, so listDep.Length matches the buffer length.
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(listDep);
            FileStream rxFileStream = File.Create( workingDir+ "\\acad.rx");
            rxFileStream.Write(buffer, 0, listDep.Length);
            rxFileStream.Close( );
        }

        public delegate void RunRefreshThread();
        private System.Threading.Thread refreshThread = null; 
        /// <summary>
        /// Loops until aborted in OnDisconnection, reconnecting IDE events every second. Failures
        /// are traced and the loop goes on.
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
