/*
 * Registers the add-in with Visual Studio, owns its toolbar and its single toggle command, and
 * decides when a clsDebugAttach listener exists. Exec toggles the listener through fSetReset; a
 * non-null goDeAtt is the on state, and fSetListener and fCloseListener swap the button icon and
 * tooltip and create or close that listener. OnChange ninches the command when the active solution
 * project is not of the expected kind, remembering in gbListEn whether the listener was on so
 * fUnNinch can restore it; QueryStatus reports geCmdStat. On File.Exit, BeforeExecute records the
 * listener state in gbOnDiscStatus, which fRemoveCommands writes with the toolbar position to
 * debugattach.xml next to the assembly, and fSetFromXML reads back.
 */
using System;
using Office = Microsoft.Office.Core;
using Extensibility;
using EnvDTE;
using System.Diagnostics;

// For XML
using System.Xml;
using System.IO;
using System.Reflection;

// For image disp
using System.Runtime.InteropServices;
using System.Drawing;
using stdole;
using System.Resources;

// For startup proj
using Microsoft.VisualStudio.VCProjectEngine;


namespace DebugAttach
{
	/// <summary>
	///   The object for implementing an Add-in.
	/// </summary>
	/// <seealso class='IDTExtensibility2' />
	[GuidAttribute("DE0B4FBA-8D3A-4E5A-A488-8CD3042A9211"), ProgId("DebugAttach.Connect")]
	public partial class Connect : IDTExtensibility2, IDTCommandTarget
	{
		private _DTE mApplicationObject;
		private AddIn mAddInInstance;

		/// <summary>
		/// Short command name; Visual Studio exposes the command as
		/// 'DebugAttach.Connect.DebugAttach', the full name that QueryStatus, Exec and
		/// fRemoveCommands compare against, and it is also the button caption that
		/// fReturnCmdButtonCtrl searches for.
		/// </summary>
		private string gsCmdName = "DebugAttach";
		/// <summary>
		/// fReturnCmdBar finds the toolbar only by this exact name.
		/// </summary>
		private string gsCmdBarName = "ObjectARX DebugAttach";

		/// <summary>
		/// The active listener; null means debug attach is off, and several methods test this
		/// instead of a separate flag.
		/// </summary>
		private clsDebugAttach goDeAtt;

		/// <summary>
		/// Button pictures for the on and off states, assigned to the button by fSetListener and
		/// fCloseListener.
		/// </summary>
		private stdole.IPictureDisp goIcoEn;
		private stdole.IPictureDisp goIcoDis;

		/// <summary>
		/// Written by fNinch and read by fUnNinch, so it only matters while geCmdStat is ninched.
		/// </summary>
		private bool gbListEn;	// to store listener enable/disbale while ninching
		/// <summary>
		/// Reported by QueryStatus: either enabled and supported, or ninched while no suitable
		/// project is active.
		/// </summary>
		private vsCommandStatus geCmdStat ;
		/// <summary>
		/// Written by BeforeExecute on File.Exit and saved as the Status attribute by fWriteToXML.
		/// </summary>
		private bool gbOnDiscStatus;	// listener state when the application exits

		/// <summary>
		/// Selection handler fields; OnDisconnection removes the handler only when goSelEvts is
		/// set.
		/// </summary>
		private SelectionEvents goSelEvts;
		private _dispSelectionEvents_OnChangeEventHandler goSelChangeEvt;

		/// <summary>
		/// Handler registered on goCmdEvts; the same CommandEvents object is passed by ref to the
		/// listener's fSetEvents and fCloseEvents.
		/// </summary>
		private _dispCommandEvents_BeforeExecuteEventHandler goCmdBEEvt;
		private CommandEvents goCmdEvts;

		/// <summary>
		/// Constructor
		/// </summary>
		public Connect()
		{
		}

		/// <summary>
		/// To be called when the selection changes, to check for AutoCAD Project
		/// </summary>
		private void OnChange() 
		{
			// ActiveSolutionProjects is an untyped array of the selected projects; only the first
			// decides.
			Array oaProjs = (Array)mApplicationObject.ActiveSolutionProjects;

			if ( oaProjs.Length == 0 )
			{
				fNinch();
				return;
			}
			

			Project oVCProj = (Project)oaProjs.GetValue(0);

			if ( oVCProj == null )
			{
				fNinch ();
				return;
			}
			
			// The Kind string must match this GUID exactly, including case and braces, for the
			// command to stay enabled.
			if ( ! oVCProj.Kind.Equals("{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}"))
			{
				fNinch ();
				return;
			}

			// Unninch, we are back to normal
			fUnNinch();
		}

		/// <summary>
		/// This is the handler for projects close command, we need this because the project fires OnChange 
		/// while getting closed now, it should be the other way.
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
				// Exceptions here, e.g. from an unknown Guid/ID pair, are swallowed; this handler
				// never sets flag, so it never cancels a command.
				string sName = mApplicationObject.Commands.Item(Guid, ID).Name;
				
				if ( sName == null )
					return;

				// Store the state
				if ( sName.ToLower().Equals ("file.exit" ) )
				{
					// Records whether the listener is on as Visual Studio starts to exit
					// (File.Exit matched case-insensitively), so fWriteToXML can save it.
					if ( goDeAtt != null )
						gbOnDiscStatus = true;
					else 
						gbOnDiscStatus = false;
				}
			}
			catch
			{
				// Do nothing
			}
		}

		/// <summary>
		///    Implements the OnConnection method of the IDTExtensibility2 interface.
		///    Receives notification that the Add-in is being loaded.
		/// </summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
		{
			mApplicationObject = (_DTE)application;
			mAddInInstance = (AddIn)addInInst;

			// In UI setup the command and toolbar are removed first and then rebuilt; on normal or
			// later startup they are created only if the toolbar is missing.
			switch ( connectMode )
			{
				case Extensibility.ext_ConnectMode.ext_cm_UISetup:
					fRemoveCommands();
					fInitializeCommands();
					break;

				case Extensibility.ext_ConnectMode.ext_cm_AfterStartup:
				case Extensibility.ext_ConnectMode.ext_cm_Startup:
					fInitializeCommands();
					break;
			}
		}


		/// <summary>
		/// This function is used internally to remove this debug command
		/// </summary>
		private void fRemoveCommands()
		{
			Commands		oDTECmds = mApplicationObject.Commands;

			Command		oDTECmd	= null;
			
			// First remove the command added in the commands collections in the menu bars
			try
			{
				// Lookup by full name throws when the command does not exist; the catch turns
				// removal into a no-op in that case.
				oDTECmd = oDTECmds.Item("DebugAttach.Connect." + gsCmdName , 0 );
				oDTECmd.Delete();
			}
			catch{}


			try
			{
				// Then Remove our command bar
				Office.CommandBar oDeAtCmdBar = null;
				oDeAtCmdBar = fReturnCmdBar ( gsCmdBarName) ;

				// The toolbar's position and gbOnDiscStatus are written before the bar is removed,
				// because the values are read from the bar itself.
				if ( oDeAtCmdBar != null)
				{
					// Write data to xml
					fWriteToXML(ref oDeAtCmdBar);

					oDTECmds.RemoveCommandBar(oDeAtCmdBar);
				}
			}
			catch{}
			
		}

		/// <summary>
		/// This function is used internally to add this debug command
		/// </summary>
		private void fAddCommands()
		{
			Commands		oDTECmds = mApplicationObject.Commands;

			try
			{
				Office.CommandBar oDeAtCmdBar = null;
				oDeAtCmdBar= fReturnCmdBar ( gsCmdBarName) ;

				// An existing toolbar is reused; a new one is unprotected and docked at the top.
				if ( oDeAtCmdBar == null )
				{
					oDeAtCmdBar = (Office.CommandBar )oDTECmds.AddCommandBar(
																gsCmdBarName,
																vsCommandBarType.vsCommandBarTypeToolbar,
																null,
																0);
					oDeAtCmdBar.Protection = Office.MsoBarProtection.msoBarNoProtection;
					oDeAtCmdBar.Position = Office.MsoBarPosition.msoBarTop;
				}
		
				
				Command oDTECmd = null;

				try
				{
					// Check if the command already exists
					oDTECmd = oDTECmds.Item("DebugAttach.Connect." + gsCmdName , 0 );
				}
				catch{}

				// The button is added only when the command itself is new.
				if ( oDTECmd == null )
				{
					object [] oObj= {} ;

					// Registers the command against this add-in with gsCmdName as both name and
					// button text; Visual Studio routes it to QueryStatus and Exec under
					// 'DebugAttach.Connect.DebugAttach'.
					oDTECmd = oDTECmds.AddNamedCommand(mAddInInstance,
														gsCmdName, gsCmdName, "Executes the command for DebugAttach", 
														true, 59, ref oObj , 
														(int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled );

					// Placed after the last existing control, e.g. at index 1 on a new empty
					// toolbar.
					Office.CommandBarButton oDeAtCmdBarCtrl = (Office.CommandBarButton )oDTECmd.AddControl(oDeAtCmdBar, 
																											oDeAtCmdBar.Controls.Count + 1) ;
					oDeAtCmdBarCtrl.Style = Office.MsoButtonStyle.msoButtonAutomatic;
				}
			}
			catch(System.Exception){}
		}

		/// <summary>
		/// Adds the commands if needed and creates the icons
		/// </summary>
		private void fInitializeCommands()
		{
			// Add the command bar
			Office.CommandBar oDeAtCmdBar = null;
			// Commands are added only when the toolbar is missing; an existing toolbar is taken to
			// already hold the button.
			oDeAtCmdBar= fReturnCmdBar ( gsCmdBarName) ;

			if ( oDeAtCmdBar == null )
				fAddCommands();

			// Starts enabled; OnChange may ninch it later.
			geCmdStat = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;

			// creatge the IconDisp objects
			fCreateIcoDisps();
		}

		/// <summary>
		/// Calle for second phase initialization
		/// </summary>
		private void fInitializeFinal()
		{
			// Restores the saved toolbar position and listener state, and does so only once the
			// toolbar exists.
			Office.CommandBar oDeAtCmdBar = null;
			oDeAtCmdBar = fReturnCmdBar ( gsCmdBarName) ;

			if ( oDeAtCmdBar != null)
				fSetFromXML(ref oDeAtCmdBar);
		}

		/// <summary>
		/// Ninching closes the listener but remembers in gbListEn whether it was on; the early
		/// return keeps a second call from overwriting that memory with false.
		/// </summary>
		private void fNinch()
		{
			// Already ninched
			if ( geCmdStat == vsCommandStatus.vsCommandStatusNinched)
				return;

			// Store the state of the listener before closing it
			if ( goDeAtt != null )
			{
				gbListEn = true;
				//Close listener
				fCloseListener ();
			}
			else
			{
				gbListEn = false;
			}

			geCmdStat = vsCommandStatus.vsCommandStatusNinched;
		}

		/// <summary>
		/// Reopens the listener only if it was on when ninched, then re-enables the command; a call
		/// without a prior ninch does nothing.
		/// </summary>
		private void fUnNinch()
		{
			// Already unninched
			if ( geCmdStat != vsCommandStatus.vsCommandStatusNinched )
				return;

			if ( gbListEn)
				fSetListener();
			
			geCmdStat = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
		}
		/// <summary>
		///    Implements the OnDisconnection method of the IDTExtensibility2 interface.
		///    Receives notification that the Add-in is being unloaded.
		/// </summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref System.Array custom)
		{
			// The listener is closed before the toolbar is removed, since fCloseListener needs the
			// bar and button to reach it; fRemoveCommands then saves gbOnDiscStatus rather than
			// the current listener state.
			fCloseListener ();
			
			fRemoveCommands();

			if ( goSelEvts != null)
				goSelEvts.OnChange -= goSelChangeEvt;

			if ( goCmdEvts != null )
				goCmdEvts.BeforeExecute -= goCmdBEEvt;

			goIcoDis = null;
			goIcoEn = null;			
		}

		
		/// <summary>
		///      Implements the OnAddInsUpdate method of the IDTExtensibility2 interface.
		///      Receives notification when the collection of Add-ins has changed.
		/// </summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnAddInsUpdate(ref System.Array custom)
		{
		}


		/// <summary>
		///      Implements the OnBeginShutdown method of the IDTExtensibility2 interface.
		///      Receives notification that the host application is being unloaded.
		/// </summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref System.Array custom)
		{
		}

		/// <summary>
		///      Implements the OnStartupComplete method of the IDTExtensibility2 interface.
		///      Receives notification that the host application has completed loading.
		/// </summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref System.Array custom)
		{
			// Selection changes ninch or unninch the command
			goSelEvts = mApplicationObject.Events.SelectionEvents;
			goSelChangeEvt = new _dispSelectionEvents_OnChangeEventHandler(OnChange);
			goSelEvts.OnChange += goSelChangeEvt;

			// All the commands, File.Exit among them; the listener hooks the same object
			goCmdEvts = mApplicationObject.Events.get_CommandEvents("{00000000-0000-0000-0000-000000000000}", 0);
			goCmdBEEvt = new _dispCommandEvents_BeforeExecuteEventHandler(BeforeExecute);
			goCmdEvts.BeforeExecute += goCmdBEEvt;

			fInitializeFinal();
		}
		
		/// <summary>
		///      Implements the QueryStatus method of the IDTCommandTarget interface.
		///      This is called when the command's availability is updated
		/// </summary>
		/// <param term='commandName'>The name of the command to determine state for.</param>
		/// <param term='neededText'>Text that is needed for the command.</param>
		/// <param term='status'>The state of the command in the user interface.</param>
		/// <param term='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='Exec' />
		public void QueryStatus(string commandName, EnvDTE.vsCommandStatusTextWanted neededText, ref EnvDTE.vsCommandStatus status, ref object commandText)
		{
			// Only a status request that needs no text is answered, and only for this add-in's
			// command; in every other case status is left unchanged.
			if(neededText == EnvDTE.vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				if(commandName == "DebugAttach.Connect.DebugAttach")
					status = geCmdStat;
			}
		}

		/// <summary>
		///      Implements the Exec method of the IDTCommandTarget interface.
		///      This is called when the command is invoked.
		/// </summary>
		/// <param term='commandName'>The name of the command to execute.</param>
		/// <param term='executeOption'>Describes how the command should be run.</param>
		/// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param term='handled'>Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />
		public void Exec(string commandName, EnvDTE.vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled) 
		{
			// Left unhandled unless default execution of this command was requested.
			handled = false;
			if(executeOption == EnvDTE.vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				if(commandName == "DebugAttach.Connect.DebugAttach")
				{
					fSetReset();
					handled = true;
					return;
				}
			}
		}

		/// <summary>
		/// Returns a command bar based on the command bar name sent in the parameter
		/// Returns null if the command bar is not present
		/// </summary>
		/// <param name="sCmdBarName">CmdBarName for which the CommandBar object if to be returned</param>
		/// <returns>Command Bar if the CommandBar is present</returns>
		private Office.CommandBar fReturnCmdBar( string sCmdBarName )
		{
			// Linear search over all command bars by exact name; null when absent.
			foreach ( Office.CommandBar oDeAtCmdBar in ( Office._CommandBars ) mApplicationObject.CommandBars)
			{
				if ( oDeAtCmdBar.Name == sCmdBarName)
					return oDeAtCmdBar;
			}

			return null;
		}

		/// <summary>
		/// Returns the Command bar button if its present else null
		/// </summary>
		/// <param name="sCmdButName">Command Button name to be returned</param>
		/// <returns>CommandBarButton if Command bar is pesent, else null</returns>
		private Office.CommandBarButton fReturnCmdButtonCtrl ( string sCmdButName )
		{
			// Assumes the toolbar exists, so callers test fReturnCmdBar first; any exception from
			// the casts in the loop is caught by those callers.
			foreach ( Office.CommandBarButton oDTECmdButton in fReturnCmdBar(gsCmdBarName).Controls)
			{
				if ( oDTECmdButton.Caption == sCmdButName)
					return oDTECmdButton;
			}

			return null;
		}


		/// <summary>
		/// Enables the debug attach by setting its icon and tooltip, called when the toolbar button is pressed and it is off
		/// </summary>
		private void fSetListener()
		{
			try
			{
				// Find the command bar
				Office.CommandBar oAdxCmdBar = null;
				oAdxCmdBar = fReturnCmdBar (gsCmdBarName);

				if ( oAdxCmdBar == null)
					return;

				// Find the command button
				Office.CommandBarButton oDeAtCmdButton = null;
				oDeAtCmdButton = fReturnCmdButtonCtrl (gsCmdName);

				if ( oDeAtCmdButton == null)
					return;

				// Change the image and the tooltip
				oDeAtCmdButton.Picture = goIcoEn;
				// Icon and tooltip are refreshed even when the listener is already on, so
				// fSetFromXML can call this at startup without creating a second listener.
				oDeAtCmdButton.TooltipText = "Status: Enabled\nAllows debugging locked AutoCAD using F5";

				// If Already Enabled Just return
				if ( goDeAtt != null)
					return;

				// The listener is created only after the bar and button are found, so with no
				// toolbar or button debug attach stays off.
				goDeAtt = new clsDebugAttach ( mApplicationObject );
				goDeAtt.fSetEvents ( ref goCmdEvts );
			}
			catch{ } // Whatever happens we don't need a crash!
		}

		/// <summary>
		/// Disables the debug attach by resetting the icon and tooltip text, called when toolbar button is pressed and it is on
		/// </summary>
		private void fCloseListener()
		{
			try
			{
			
				// Find the command bar
				Office.CommandBar oAdxCmdBar = null;
				oAdxCmdBar = fReturnCmdBar (gsCmdBarName);

				if ( oAdxCmdBar == null)
					return;

				// Find the command button
				Office.CommandBarButton oDeAtCmdButton = null;
				oDeAtCmdButton = fReturnCmdButtonCtrl (gsCmdName);

				if ( oDeAtCmdButton == null)
					return;

				// Change the image and the tooltip
				oDeAtCmdButton.Picture = goIcoDis;
				oDeAtCmdButton.TooltipText = "Status: Disabled\nAllows debugging locked AutoCAD using F5";

				// If it was already disabled just return
				if ( goDeAtt == null)
					return;

				// Handlers are unhooked before the reference is dropped, otherwise the old
				// listener would keep receiving debug commands.
				goDeAtt.fCloseEvents( ref goCmdEvts);
				goDeAtt = null;
			}
			catch{}
		}
		/// <summary>
		/// Either set the listener or close it, depending upon the state
		/// </summary>
		private void fSetReset()
		{
			// goDeAtt being null means off, so a button press turns it on, and pressing again
			// turns it off.
			if ( goDeAtt == null )
				fSetListener();
			else
				fCloseListener();
		}

		/// <summary>
		/// Creates the enabled and disabled button pictures from the icons in the resources
		/// </summary>
		private void fCreateIcoDisps()
		{
			try
			{
				PICTDESC oEnDesc = new PICTDESC();
				PICTDESC oDisDesc = new PICTDESC();
				fGetimgDesc("DebugAttach.Icons", "Enabled", ref oEnDesc);
				fGetimgDesc("DebugAttach.Icons", "Disabled", ref oDisDesc);

				Guid oIID = typeof(IPictureDisp).GUID;
				unsafe
				{
					OleCreatePictureIndirect(&oEnDesc, &oIID, true, ref goIcoEn);
					OleCreatePictureIndirect(&oDisDesc, &oIID, true, ref goIcoDis);
				}
			}
			catch{} // No pictures, the button keeps its caption
		}

		/// <summary>
		/// Loads an icon from the resources and fills a PICTDESC structure with its bitmap
		/// </summary>
		/// <param name="sResName">Name of the resource file</param>
		/// <param name="sImgName">Name of the icon in the resource file</param>
		/// <param name="imgDesc">PICTDESC structure that receives the bitmap</param>
		private void fGetimgDesc(string sResName, string sImgName, ref PICTDESC imgDesc)
		{
			try
			{
				// Load the file and find the icon
				ResourceManager rm = new ResourceManager(sResName, GetType().Assembly);
				// Loads the icon by name from the named resource set in this assembly; a missing
				// icon leaves imgDesc untouched.
				Icon oIco = (Icon )rm.GetObject(sImgName);

				if ( oIco == null )
					return;

				Bitmap oBitmap = oIco.ToBitmap();

				// Every pixel exactly equal to RGB(0,245,0) at full opacity is repainted with the
				// system control color.
				for (int i = 0; i < oBitmap.Width; i++)
				{
					for ( int j = 0 ; j < oBitmap.Height ; j++)
					{
						if ( oBitmap.GetPixel(i,j) == Color.FromArgb(0,245,0))
						{
							oBitmap.SetPixel(i,j, SystemColors.Control);
						}
					}
				}

				// Fills the structure for OleCreatePictureIndirect with the bitmap handle from
				// GetHbitmap; an exception at any earlier step leaves the fields as they were.
				imgDesc.cbSizeOfStruct = Marshal.SizeOf(typeof(PICTDESC));
				imgDesc.picType = 1;
				imgDesc.hgdiObj = oBitmap.GetHbitmap();
				imgDesc.hpal = IntPtr.Zero;
			}
			catch{}
		}

		/// <summary>
		/// PICTDESC structure needed to convert a image to a IPictureDisp object
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
		internal struct PICTDESC
		{
			/// <summary>
			/// Field order and types follow the layout the OLE call reads, so they must not be
			/// reordered.
			/// </summary>
			internal int cbSizeOfStruct;
			internal int picType;
			internal IntPtr hgdiObj;
			internal IntPtr hpal;
		}

		/// <summary>
		/// Function to create a IPictureDisp object
		/// </summary>
		/// <param name="pictdesc">PictDesc structure needed to create a IPictureDisp object</param>
		/// <param name="iidref">Guid for the IPictureDisp object</param>
		/// <param name="own">If true, releases the imagees when Garbage Collector collects this</param>
		/// <param name="picdisp_ptr">Returns a IPictureDisp object</param>
		/// <returns>HRESULT of the call</returns>
		[DllImport("olepro32.dll")]
		internal static extern unsafe int OleCreatePictureIndirect(
			PICTDESC *pictdesc, 
			Guid *iidref, 
			bool own,
			ref IPictureDisp picdisp_ptr);

#region SEXY XML CODE

		/// <summary>
		/// Writes the coordinates of DebugAttach Command bar to an xml file in the same path as the assembly
		/// </summary>
		/// <param name="poDeAtCmdBar">Debug attach command bar</param>
		private void fWriteToXML(ref Office.CommandBar poDeAtCmdBar)
		{			
			try
			{
				// The file sits in the folder of the first module of the executing assembly, e.g.
				// 'C:\AddIns\DebugAttach.dll' gives 'C:\AddIns\debugattach.xml'.
				System.Reflection.Module oModule = System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0];
				string sXMLFile = oModule.FullyQualifiedName.Substring (0, oModule.FullyQualifiedName.LastIndexOf ('\\')) + "\\debugattach.xml";

				XmlDocument xmlDoc = new XmlDocument();
				XmlElement xmlRootElem = xmlDoc.CreateElement("DebugAttach");

				xmlDoc.AppendChild(xmlRootElem);


				XmlElement oDeAtLocElem = xmlDoc.CreateElement("DebugAttachLocation");

				// Numbers are written with the current culture's ToString and read back with
				// int.Parse.
				oDeAtLocElem.SetAttribute("Left", poDeAtCmdBar.Left.ToString());
				oDeAtLocElem.SetAttribute("Top", poDeAtCmdBar.Top.ToString());
				oDeAtLocElem.SetAttribute("RowIndex", poDeAtCmdBar.RowIndex.ToString());
				
				// Status '1' means the listener was on when Visual Studio began to exit.
				if ( gbOnDiscStatus )
					oDeAtLocElem.SetAttribute("Status", "1");
				else
					oDeAtLocElem.SetAttribute("Status", "0");
				
				xmlRootElem.AppendChild ( oDeAtLocElem );

				// Save overwrites any previous file; failures such as a read-only folder are
				// swallowed.
				xmlDoc.Save (sXMLFile);
			}
			catch{}
		}

		/// <summary>
		/// Reads the xml file to change position
		/// </summary>
		/// <param name="poDeAtCmdBar"> Debug attach command bar</param>
		private void fSetFromXML(ref Office.CommandBar poDeAtCmdBar)
		{
			try
			{
				System.Reflection.Module oModule = System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0];
				string sXMLFile = oModule.FullyQualifiedName.Substring (0, oModule.FullyQualifiedName.LastIndexOf ('\\')) + "\\debugattach.xml";

				// Without a saved file the listener starts enabled.
				if ( !System.IO.File.Exists(sXMLFile))
				{
					fSetListener();
					return;
				}

				XmlDocument xmlDoc = new XmlDocument();
				// With no resolver, external references in the file are not resolved while
				// loading.
				xmlDoc.XmlResolver = null;
				xmlDoc.Load (sXMLFile);

				// Without the expected element nothing is changed, not even the listener state.
				XmlElement oDeAtLocElem = (XmlElement) xmlDoc.SelectSingleNode ("/DebugAttach/DebugAttachLocation");

				if ( oDeAtLocElem != null )
				{
					// A parse failure throws into the catch, so the later attributes and Status
					// are skipped while positions already applied stay.
					poDeAtCmdBar.Left = int.Parse(oDeAtLocElem.GetAttribute ("Left"));
					poDeAtCmdBar.Top = int.Parse(oDeAtLocElem.GetAttribute ("Top"));
					poDeAtCmdBar.RowIndex = int.Parse (oDeAtLocElem.GetAttribute ("RowIndex"));
					
					// Any Status other than '1', including a missing attribute, turns the listener
					// off.
					if ( oDeAtLocElem.GetAttribute("Status").Equals ("1") )
					{
						fSetListener();
					}
					else
					{
						fCloseListener();
					}	
				}
			}
			catch{}
		}
#endregion
	}
}
