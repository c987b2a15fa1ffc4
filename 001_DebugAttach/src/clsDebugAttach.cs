/*
 * Intercepts debug commands for a startup project whose active configuration outputs a .arx, .dbx
 * or .dll file, and turns a debug start into a build, a launch of the configured acad.exe and a
 * debugger attach. BeforeExecute is the entry point: it resolves the command name, checks the
 * project with fIsARXProj, then calls fDebugAttach or fTerminateAutoCAD and sets the cancel flag
 * from their result. fGetStartUpProject refreshes the shared goEnvProj and goVCProj fields, which
 * fGetActiveConf and fErrorMsgbox read later, so it must run before them. gbWeAttached is set
 * after a successful attach and cleared by OnEnterDesignMode when the debugger detaches or the
 * process ends. All messages go to one named Output window pane that is prepared in the
 * constructor.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio.VCProjectEngine;
using System.Windows.Forms;

namespace DebugAttach
{
	/// <summary>
	/// The actual debug attach logic
	/// </summary>
	public partial class clsDebugAttach
	{
		// Some VS objects
		private _DTE		goDte;
		/// <summary>
		/// Refreshed by fGetStartUpProject on each intercepted debug command; fGetActiveConf,
		/// fDebugAttach and fErrorMsgbox read it afterwards.
		/// </summary>
		private VCProject	goVCProj;
		/// <summary>
		/// Read by fGetActiveConf for the active configuration name and by fDebugAttach for the
		/// default working directory.
		/// </summary>
		private Project		goEnvProj;
		/// <summary>
		/// Pane named kAddinName, found or created in fAddOutPutWin and written to by every message
		/// helper.
		/// </summary>
		private OutputWindowPane goOutputWindowPane ;

		// Will tell us if this Debug Addin attached to AutoCAD or not
		private bool		gbWeAttached;

		// The event handlers
		private _dispCommandEvents_BeforeExecuteEventHandler	goCmdBEEvt;
		/// <summary>
		/// Detached from goDbgEvts in fCloseEvents; both fields are tested for null there before
		/// use.
		/// </summary>
		private _dispDebuggerEvents_OnEnterDesignModeEventHandler goEntDesModeEvt;
		private DebuggerEvents goDbgEvts;

		// Our Strings
		private string kACADEXE = "acad.exe";
		/// <summary>
		/// Guid of the IDE's standard command set, which EnvDTE.Constants does not hold.
		/// </summary>
		private const string kStd97CmdID = "{5EFC7975-14BC-11CF-9B2B-00AA00573819}";
		/// <summary>
		/// fAddOutPutWin looks the pane up by this exact string first, so an existing pane with the
		/// same name is reused rather than duplicated.
		/// </summary>
		private string kAddinName = "DebugAttach Addin";

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="appObj">Application Object</param>
		public clsDebugAttach(_DTE appObj)
		{
			goDte = appObj;
			goEnvProj = null;
			goVCProj = null;

			// The pane is prepared at construction so every later fShowMsgInWindowPane call can
			// write to it.
			fAddOutPutWin();
		}

		private void fAddOutPutWin()
		{
			Window oWin = goDte.Windows.Item(EnvDTE.Constants.vsWindowKindOutput);
			OutputWindow oOutWin = (OutputWindow) oWin.Object;
			
			// OutputWindowPanes.Item throws when no pane has that name; the empty catch turns that
			// into the null test below, which then adds the pane.
			try
			{
				goOutputWindowPane = oOutWin.OutputWindowPanes.Item(kAddinName);
			}
			catch{}

			if ( goOutputWindowPane == null)
				goOutputWindowPane = oOutWin.OutputWindowPanes.Add(kAddinName);
		}


		/// <summary>
		/// Hooks the command handler on the given CommandEvents and the design mode handler on the
		/// debugger events; Connect.fSetListener calls it right after creating this object.
		/// </summary>
		public void fSetEvents(ref CommandEvents poCmdEvts)
		{
			goCmdBEEvt = new _dispCommandEvents_BeforeExecuteEventHandler(BeforeExecute);
			poCmdEvts.BeforeExecute += goCmdBEEvt;

			goDbgEvts = goDte.Events.DebuggerEvents;
			goEntDesModeEvt = new _dispDebuggerEvents_OnEnterDesignModeEventHandler(OnEnterDesignMode);
			goDbgEvts.OnEnterDesignMode += goEntDesModeEvt;
		}

		/// <summary>
		/// Unhooks the command and debugger handlers from the given CommandEvents and from
		/// goDbgEvts, then clears the delegate fields; Connect.fCloseListener calls it before
		/// dropping this object.
		/// </summary>
		public void fCloseEvents(ref CommandEvents poCmdEvts)
		{
			if ( poCmdEvts != null )
				poCmdEvts.BeforeExecute -= goCmdBEEvt;

			if ( goDbgEvts != null )
				goDbgEvts.OnEnterDesignMode -= goEntDesModeEvt;

			goCmdBEEvt = null;
			goEntDesModeEvt = null;		
		}
		
		/// <summary>
		/// This is the handler for Debug start, stopdebugging and stepinto debug command
		/// </summary>
		/// <param name="Guid">Guid of the command</param>
		/// <param name="ID">ID of the command</param>
		/// <param name="CustomIn">If the command passes an argument in it</param>
		/// <param name="CustomOut">If the command passes an OUT argurment</param>
		/// <param name="flag">If the command should be cancelled or not</param>
		private void BeforeExecute(string Guid, int ID, object CustomIn, object CustomOut, ref bool flag)
		{
			try
			{
				// Commands.Item resolves the Guid/ID pair to its command; some commands have no
				// name, so sName may be null.
				string sName = goDte.Commands.Item(Guid, ID).Name;

				// An unnamed command with ID 769 in the standard command set is replaced: command
				// 255 of the same set is raised in its place, and the original is cancelled by
				// setting flag.
				if ( sName == null  && Guid == kStd97CmdID && ID == 769)
				{
					object argIn=null, argOut=null;
					goDte.Commands.Raise( kStd97CmdID, 255, ref argIn, ref argOut );
					flag = true;

					return;
				}

				// A null sName matches no case, so other unnamed commands run unchanged.
				switch ( sName )
				{
					case "Debug.Start":
					case "Debug.StepOver" :
					case "Debug.StepInto" :
					// fDebugAttach returns true when the normal command should run (already in
					// break mode, already attached to acad.exe, or a .dll without acad.exe as
					// Command), so flag is its negation; after launching and attaching it returns
					// false, and cancelling keeps Visual Studio from starting the project itself.
					// Every error path also returns false and so cancels.
					if ( fIsARXProj() )
						flag = !fDebugAttach();
					break;

					// If an acad.exe process is found among the debugged processes and terminated,
					// the default stop is cancelled; otherwise Visual Studio stops debugging as
					// usual.
					case "Debug.StopDebugging":
					// Only if this was a ARX project
					if ( fIsARXProj() )
						flag = fTerminateAutoCAD();
					break;
				}
                           
			}
			catch
			{
				// Any exception, including one from fDebugAttach or fWaitForAutoCADToInit, cancels
				// the command, so the default debug start or stop does not run.
				flag = true;
			}
		}
		
		/// <summary>
		/// Resets the attach flag when the debugger detaches from or ends AutoCAD
		/// </summary>
		/// <param name="Reason">Reason as passed by DebuggerEvents.OnEnterDesignMode</param>
		private void OnEnterDesignMode(dbgEventReason Reason)
		{
			// Only the two reasons below reset the flag; other entries into design mode leave it
			// as is. A message is written only when this object made the attach.
			switch (Reason)
			{
				case dbgEventReason.dbgEventReasonDetachProgram:
					if ( gbWeAttached )
					{
						fShowMsgInWindowPane("Detached from AutoCAD...");
						gbWeAttached = false;
					}
					break;

				case dbgEventReason.dbgEventReasonEndProgram:
					if ( gbWeAttached )
					{
						fShowMsgInWindowPane("AutoCAD closed...");
						gbWeAttached = false;
					}
					break;
			}
		}

		/// <summary>
		/// Obviously, get the Startup Project if there is one, we hate nulls
		/// </summary>
		/// <param name="poEnvProj">Project object is returned in this </param>
		/// <param name="poVcProj">VCProject object is returned in this </param>
		/// <returns>false if no startup project, else true</returns>
		private bool fGetStartUpProject(ref Project poEnvProj, ref VCProject poVcProj)
		{
			// StartupProjects comes back as an untyped array; only its first element is passed to
			// Projects.Item, so later startup projects are ignored.
			Array oaProjs = (Array)goDte.Solution.SolutionBuild.StartupProjects;

			// With no startup project this returns false without a message, so BeforeExecute lets
			// the command run unchanged.
			if ( oaProjs.Length == 0 )
				return false;

			poEnvProj = goDte.Solution.Projects.Item(oaProjs.GetValue(0));

			if ( poEnvProj == null)
			{
				fErrorMsgbox( "Unable to get startup project");
				return false;
			}

			// Another kind of project, such as a managed one, gives null here
			poVcProj = goEnvProj.Object as VCProject;

			if ( poVcProj == null )
			{
				fErrorMsgbox( "Startup project is not a VC++ project");
				return false;
			}

			return true;

		}

		/// <summary>
		/// Is the startup project a ARX Project ?
		/// </summary>
		/// <returns>true if ARX project, false if non-ARX project</returns>
		private bool fIsARXProj() 
		{
			// The ref arguments are the shared fields, so this call also sets the project that
			// fGetActiveConf and, later, fDebugAttach use.
			if (!fGetStartUpProject(ref goEnvProj, ref goVCProj))
				return false;

			VCConfiguration oActiveConfig = fGetActiveConf ();

			if ( oActiveConfig == null )
				return false;

			// Lower-cased before the suffix tests, e.g. 'C:\out\MyCmd.ARX' becomes
			// 'c:\out\mycmd.arx' and matches .arx.
			string sPrimaryOutput = oActiveConfig.PrimaryOutput.ToLower();

			// A .dll output also counts here, but fDebugAttach lets it through when Command is not
			// acad.exe, where .arx and .dbx are refused.
			return sPrimaryOutput.EndsWith(".arx") ||  sPrimaryOutput.EndsWith(".dbx") || sPrimaryOutput.EndsWith(".dll");
		}
		/// <summary>
		/// Returns the ActiveConfiguration of the Start up project
		/// </summary>
		/// <returns>  VCConfiguration Object </returns>
		private VCConfiguration fGetActiveConf ()
		{
			try
			{
				// The configuration is looked up by the name of goEnvProj's active configuration;
				// any exception, such as an unset project or an unknown name, is swallowed and
				// gives null.
				IVCCollection oConfColl = (IVCCollection)goVCProj.Configurations;
				return  (VCConfiguration)oConfColl.Item (goEnvProj.ConfigurationManager.ActiveConfiguration.ConfigurationName);
			}
			catch {}

			return null;
		}	


		/// <summary>
		/// If acad was attaced, close AutoCAD
		/// </summary>
		/// <returns>true if sucessful</returns>
		private bool fTerminateAutoCAD()
		{
			// Only processes under the debugger are searched; the first whose Name contains
			// 'acad.exe' (case-sensitive) is terminated without waiting, and false means none was
			// found.
			foreach ( Process oCurProc in goDte.Debugger.DebuggedProcesses)
			{
				if ( oCurProc.Name.IndexOf(kACADEXE) != -1)
				{
					fShowMsgInWindowPane("Terminating AutoCAD...");
					oCurProc.Terminate (false);
					return true;
				}
			}

			return false;
		}
		

		/// <summary>
		/// fDebugAttach the AutoCAD Event Handler
		/// </summary>
		/// <returns>True if debugging was already taken care of</returns>
		private bool fDebugAttach()
		{
			// In break mode a start or step command should just continue the session, so true lets
			// it run.
			if ( goDte.Debugger.CurrentMode == dbgDebugMode.dbgBreakMode )
			{
				// We are already debugging just return
				return true;
			}

			// A current process whose name contains acad.exe means the debugger is already
			// attached, so the normal command runs against it.
			Process oCurProc = goDte.Debugger.CurrentProcess;
			// Already atached to acad
			if ( oCurProc != null && oCurProc.Name.IndexOf(kACADEXE) != -1)
				return true;

			// Returning false here cancels the command; a message box appears only if
			// fGetStartUpProject showed one.
			if (!fGetStartUpProject(ref goEnvProj, ref goVCProj))
				return false;

			VCConfiguration oVCConf = null;

			if ( ( oVCConf = fGetActiveConf()) == null )
			{
				fErrorMsgbox( "Unable to get project configuration for the Startup project"); 
				return false;
			}

			VCDebugSettings oVCDebug = (VCDebugSettings ) oVCConf.DebugSettings;

			// Writes a time-stamped separator before the project name, marking the start of each
			// attempt in the pane.
			fShowMsgInWindowPane("Debugging Project: " + goVCProj.Name, true);

			string sAcadLoc = oVCDebug.Command;

			// When Command does not end with acad.exe, .arx and .dbx outputs are refused with an
			// error, while a .dll output gets only a warning and true, so Visual Studio debugs it
			// with its own settings.
			if ( sAcadLoc == null || !sAcadLoc.EndsWith(kACADEXE))
			{
				string sPrimaryOutput = oVCConf.PrimaryOutput.ToLower();

				if ( sPrimaryOutput.EndsWith(".arx") || sPrimaryOutput.EndsWith(".dbx"))
				{
					fErrorMsgbox("Please set valid path to acad.exe.\nUse Startup Project's Property Pages->Debugging->Command option");
					return false;
				}

				fShowMsgInWindowPane("Warning: The command option is not set acad.exe. Use Startup Project's Property Pages->Debugging->Command option");

				fShowEndWarningMsg();

				return true;
			}

			// The path must also exist; the suffix test above is case-sensitive, so a path ending
			// in 'ACAD.EXE' takes that branch instead.
			if ( !System.IO.File.Exists(sAcadLoc))
			{
				fErrorMsgbox("Please set valid path to acad.exe.\nUse Startup Project's Property Pages->Debugging->Command option");
				return false;
			}


			SolutionBuild oSolBuild	= goDte.Solution.SolutionBuild;

			// Build(true) waits for the build to finish, so BuildState should be Done afterwards;
			// LastBuildInfo counts the projects that failed, and any non-zero count stops the
			// launch.
			oSolBuild.Build(true);

			if( oSolBuild.BuildState == vsBuildState.vsBuildStateDone )
			{
				//Check for any build error
				if ( oSolBuild.LastBuildInfo !=0)
				{
					fErrorMsgbox("\nLast Build process was not successful.");	
					return false;
				}

			}
			else
			{
				fErrorMsgbox("\nBuild process is not yet complete. Build the project(s) before trying to debug.");	
				return false;
			}

			// The default working directory is the project file's folder, e.g.
			// 'C:\src\Cmd\Cmd.vcxproj' gives 'C:\src\Cmd'.
			string sWorkingDir = goEnvProj.FileName.Substring(0,goEnvProj.FileName.LastIndexOf("\\") );


			// A non-null WorkingDirectory setting must name an existing folder: it then replaces
			// the default, otherwise the launch is refused.
			if ( oVCDebug.WorkingDirectory != null )
			{
				if ( System.IO.Directory.Exists(oVCDebug.WorkingDirectory) )
					sWorkingDir = oVCDebug.WorkingDirectory;
				else 
				{
					fErrorMsgbox("Please set working directory to either null or a valid path.\nUse Startup Project's Property Pages->Debugging->Working Directory option");	
					return false;
				}
			}
			
			fShowMsgInWindowPane ("Invoking AutoCAD at '" + sAcadLoc + "'...");

			System.Diagnostics.Process oProcess = new System.Diagnostics.Process();
			oProcess.StartInfo.WorkingDirectory = sWorkingDir;
			oProcess.StartInfo.FileName = sAcadLoc;
			oProcess.StartInfo.Arguments = oVCDebug.CommandArguments;
			// With shell execute the configured path and arguments are started as an ordinary
			// process; the debugger is attached only afterwards.
			oProcess.StartInfo.UseShellExecute = true;

			// Start returns false when no new process was started.
			if ( !oProcess.Start() )
			{
				fErrorMsgbox("Unable to start AutoCAD at \n" + sAcadLoc);
				return false;
			}

			// Waiting until AutoCAD's input loop is idle before searching for it keeps the attach
			// from happening while it is still starting up.
			fWaitForAutoCADToInit(oProcess);

			// The attach targets the local process just started, found by its id; gbWeAttached
			// records that this object attached, so OnEnterDesignMode can report the
			// detach.
			foreach ( Process oLocProc in goDte.Debugger.LocalProcesses)
			{
				if ( oLocProc.ProcessID == oProcess.Id)
				{
					fShowMsgInWindowPane("Attaching the debugger to acad.exe process");
					oLocProc.Attach ();
					gbWeAttached = true;
					//Now we can start debugging
					break;
				}
			}
			oProcess.Dispose();

			// False even after attaching, so BeforeExecute cancels the default start and Visual
			// Studio does not launch the project itself; the command is also cancelled when no
			// acad.exe process was found.
			return false;
		}

		/// <summary>
		/// Wait for AutoCAD to become idle after it has started
		/// </summary>
		private void fWaitForAutoCADToInit (System.Diagnostics.Process oAcadProcess)
		{
			
			// WaitForInputIdle blocks until the started process's message loop is idle; a process
			// that already ended throws, which BeforeExecute catches and treats as a cancel.
			oAcadProcess.WaitForInputIdle();
		}
		/// <summary>
		/// An error Messagebox
		/// </summary>
		/// <param name="sMsg">Message to dispaly in the Messagebox</param>
		private void fErrorMsgbox( string sMsg)
		{
			// The title takes the project name from goEnvProj, so this relies on fGetStartUpProject
			// having set it; the same text is echoed to the pane, followed by the stopped notice.
			MessageBox.Show(sMsg, "ObjectARX DebugAttach - Startup Project: " + goEnvProj.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
			fShowMsgInWindowPane("Warning: " + sMsg);
			fShowEndWarningMsg();
		}

		/// <summary>
		/// Shows a message in the Output Window
		/// </summary>
		/// <param name="sMsg">Message to show in the Output Window</param>
		private void fShowMsgInWindowPane( string sMsg)
		{
			fShowMsgInWindowPane(sMsg, false);
		}

		/// <summary>
		/// Shows the message that the debug action stopped in the Output Window
		/// </summary>
		private void fShowEndWarningMsg()
		{
			this.fShowMsgInWindowPane ( "DebugAttach Addin's debug action stopped.");					
		}

		/// <summary>
		/// Shows Message in the Output Window
		/// </summary>
		/// <param name="sMsg">Message to show</param>
		/// <param name="bShowTimeStamp">if true, shows a time stamp also</param>
		private void fShowMsgInWindowPane ( string sMsg, bool bShowTimeStamp ) 
		{
			Window oWin = goDte.Windows.Item(Constants.vsWindowKindOutput);
			// The Output window is shown and this pane activated on every message, so the user
			// sees it.
			oWin.Visible = true;
			
			oWin.Activate();
			goOutputWindowPane.Activate ();

			if ( bShowTimeStamp )
			{
				// The 'F' format gives the full long date and long time of the current culture.
				goOutputWindowPane.OutputString ("\n\n---------------" + DateTime.Now.ToString("F") + "---------------");
			}

			// Each message starts with a newline instead of ending with one, so consecutive
			// messages stack one per line.
			goOutputWindowPane.OutputString("\n" + sMsg);
		}

	}
}
