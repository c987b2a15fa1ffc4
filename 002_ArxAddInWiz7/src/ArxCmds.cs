/*
 * Models the commands and ADS functions of ARX projects, generates their registration macros and
 * handler stubs through the Visual C++ code model, and supplies the in-place editors for a command
 * list. ArxCmds.Exec first loads one ArxCmdDefs per qualifying project into projectsDefs, then
 * passes that same array by reference to ArxCmdsDlg for editing. After OK it writes back only the
 * dirty definitions and may jump to the handler of the entry that was double-clicked. The text
 * box, combo and checked-list editors share one protocol: they hide themselves when they lose
 * focus and, unless Escape was pressed, pass their value to the parent ArxCmdsListCtrl through
 * SaveText.
 */
using System ;
using System.Collections ;
using System.Windows.Forms ;
using System.Drawing ;

using EnvDTE ;
using Microsoft.VisualStudio.VCCodeModel ;
using Microsoft.VisualStudio.VCProjectEngine ;

namespace ArxAddInWiz7
{
	/// This class implements the ArxCmdData, ArxAdsData, ArxCmds, 
	////ArxCmdsListCtrlDef, ArxCmdsTextBoxCtrl, ArxCmdsComboCtrl, ArxCmdsComboListBoxCtrl 
	////and ArxCmdsCheckListBoxCtrl classes.

	/////////////////////////
	//// ArxCmdData class ///
	/////////////////////////

	/// <summary>
	/// Summary description for ArxCmdData.
	/// </summary>
	public class ArxCmdData
	{
		////// Nested types =========================================================
		public enum CommandState
		{
			/// <summary>
			/// The values are distinct bits, so states can be combined with |; IsDirty treats any
			/// nonzero value as changed.
			/// </summary>
			Normal   = 0,
			New      = 1,
			Modified = 2,
			Deleted  = 4,
			Renamed  = 8,
			Remapped = 16
		}

		public enum LockingModeEnum
		{
			/// <summary>
			/// Shared_Write is the zero default, and ImplCommandMacro adds no lock flag for it.
			/// </summary>
			Shared_Write	= 0, // ACRX_CMD_SHARED
			Shared_Read		= 1, // ACRX_CMD_DOCREADLOCK
			Exclusive_Write	= 2, // ACRX_CMD_DOCEXCLUSIVELOCK
			Exclusive_Read	= 3, // ACRX_CMD_DOCREADLOCK | ACRX_CMD_DOCEXCLUSIVELOCK
		}

		////// Public fields ========================================================
		public ArxCmdGroup  orgGroup;
		public ArxCmdGroup  group;

		public string orgInternationalName;
		public string internationalName;
		public string localizedName;
		public bool	  bApplicationContext;
		public bool	  bTransparent;
		public LockingModeEnum lockMode;
		public bool   bUndefined;
		public bool	  bNoNewStack;
		public bool	  bNoMultiple;
		public bool   bNoInternalLock;
		public bool   bUsePickSet;
		public bool	  bRedraw;
		public bool   bNoPerspective;
		public bool	  bNoTilemode;
		public bool	  bNoPaperSpace;
		public bool	  bPlotOnly;
		public bool	  bNoOem;
		public bool	  bInterruptible;
		public bool   bNoHistory;
		public string uiContext;
		public CommandState cmdState;

		protected ArxCmdData () {}

		public ArxCmdData (ArxCmdGroup grp)
		{
			// A new command starts with its current group equal to its original group, so only a
			// later change of group makes them differ.
			group = orgGroup = grp ;
			cmdState = CommandState.Normal ;
		}

		public ArxCmdData (ref ArxCmdData cmd)
		{
			// The copy takes the source's current group and name as its own originals, not the
			// source's originals, so the copy's baseline is the state at copy time.
			group = orgGroup = cmd.group ;

			internationalName = orgInternationalName = cmd.internationalName ;
			localizedName = cmd.localizedName ;
			bApplicationContext = cmd.bApplicationContext ;
			bTransparent = cmd.bTransparent ;
			lockMode = cmd.lockMode ;
			bUndefined = cmd.bUndefined ;
			bNoNewStack = cmd.bNoNewStack ;
			bNoMultiple = cmd.bNoMultiple ;
			bNoInternalLock = cmd.bNoInternalLock ;
			bUsePickSet = cmd.bUsePickSet ;
			bRedraw = cmd.bRedraw ;
			bNoPerspective = cmd.bNoPerspective ;
			bNoTilemode = cmd.bNoTilemode ;
			bNoPaperSpace = cmd.bNoPaperSpace ;
			bPlotOnly = cmd.bPlotOnly ;
			bNoOem = cmd.bNoOem ;
			bInterruptible = cmd.bInterruptible ;
			bNoHistory = cmd.bNoHistory ;
			uiContext = cmd.uiContext ;

			// The copy starts clean whatever state the source was in.
			cmdState = CommandState.Normal ;
		}

		public bool IsDirty ()
		{
			return (cmdState != CommandState.Normal) ;
		}

		/// <summary>
		/// Builds the ACED_ARXCOMMAND_ENTRY_AUTO line from the fields by joining the set flags with
		/// " | ". Example: bApplicationContext true, not transparent, Exclusive_Read gives
		/// "ACRX_CMD_SESSION | ACRX_CMD_MODAL | ACRX_CMD_DOCREADLOCK | ACRX_CMD_DOCEXCLUSIVELOCK".
		/// </summary>
		public string ImplCommandMacro (string className)
		{
			string strFlags ;
			strFlags = "" ;
			if (bApplicationContext)
			{
				strFlags += " | ACRX_CMD_SESSION" ;
			}
			// Exactly one of TRANSPARENT or MODAL is always appended, so strFlags is never empty
			// when the Substring call below runs.
			if (bTransparent)
			{
				strFlags += " | ACRX_CMD_TRANSPARENT" ;
			}
			else
			{
				strFlags += " | ACRX_CMD_MODAL" ;
			}
			switch (lockMode)
			{
			case LockingModeEnum.Shared_Read :
				strFlags += " | ACRX_CMD_DOCREADLOCK" ;
				break ;
			case LockingModeEnum.Exclusive_Write :
				strFlags += " | ACRX_CMD_DOCEXCLUSIVELOCK" ;
				break ;
			case LockingModeEnum.Exclusive_Read :
				strFlags += " | ACRX_CMD_DOCREADLOCK" ;
				strFlags += " | ACRX_CMD_DOCEXCLUSIVELOCK" ;
				break ;
			}
			if (bUndefined)
			{
				strFlags += " | ACRX_CMD_UNDEFINED" ;
			}
			if (bNoNewStack)
			{
				strFlags += " | ACRX_CMD_NONEWSTACK" ;
			}
			if (bNoMultiple)
			{
				strFlags += " | ACRX_CMD_NOMULTIPLE" ;
			}
			if (bNoInternalLock)
			{
				strFlags += " | ACRX_CMD_NOINTERNALLOCK" ;
			}
			if (bUsePickSet)
			{
				strFlags += " | ACRX_CMD_USEPICKSET" ;
			}
			if (bRedraw)
			{
				strFlags += " | ACRX_CMD_REDRAW" ;
			}
			if (bNoPerspective)
			{
				strFlags += " | ACRX_CMD_NOPERSPECTIVE" ;
			}
			if (bNoTilemode)
			{
				strFlags += " | ACRX_CMD_NOTILEMODE" ;
			}
			if (bNoPaperSpace)
			{
				strFlags += " | ACRX_CMD_NOPAPERSPACE" ;
			}
			if (bPlotOnly)
			{
				strFlags += " | ACRX_CMD_PLOTONLY" ;
			}
			if (bNoOem)
			{
				strFlags += " | ACRX_CMD_NOOEM" ;
			}
			if (bInterruptible)
			{
				strFlags += " | ACRX_CMD_INTERRUPTIBLE" ;
			}
			if (bNoHistory)
			{
				strFlags += " | ACRX_CMD_NOHISTORY" ;
			}
			// Every flag is appended with a leading " | ", so cutting three characters removes
			// only the first separator.
			strFlags = strFlags.Substring (3) ;
			return ("ACED_ARXCOMMAND_ENTRY_AUTO(" + className + ", " + group.name + ", " + internationalName +
				", " + localizedName + ", " + strFlags + ", " + uiContext + ")") ;
		}

		/// <summary>
		/// Functions.Item throws when the class has no member with that name, and the catch creates
		/// the stub only in that case, so an existing handler and its body are left unchanged.
		/// </summary>
		public void ImplCommandHandler (VCCodeClass vcClass)
		{
			try
			{
				vcClass.Functions.Item (group.name + internationalName) ;
			}
			catch
			{
				VCCodeFunction proto ;
				// The handler name is the group name followed directly by the command name, the
				// same name Exec looks up to navigate to the code.
				proto = vcClass.AddFunction (group.name + internationalName, vsCMFunction.vsCMFunctionFunction, "static void", -1, vsCMAccess.vsCMAccessPublic, null) as VCCodeFunction ;
				proto.Comment = "----- " + group.name + "." + internationalName + " command (do not rename)" ;
				proto.BodyText = "// Add your code for command " + group.name + "." + internationalName + " here\r\n" ;
			}
		}
	}


	/////////////////////////
	//// ArxAdsData class ///
	/////////////////////////

	/// <summary>
	/// Summary description for ArxAdsData.
	/// </summary>
	public class ArxAdsData
	{
		public enum CommandState
		{
			Normal   = 0,
			New      = 1,
			Modified = 2,
			Deleted  = 4,
			Renamed  = 8
		}

		/// <summary>
		/// cmdDefs links the entry back to the per-project definitions that own it; Exec uses it to
		/// find the project and class.
		/// </summary>
		public ArxCmdDefs cmdDefs ;
		/// <summary>
		/// True selects the ACED_ADSCOMMAND_ENTRY_AUTO form, false the ACED_ADSSYMBOL_ENTRY_AUTO
		/// form.
		/// </summary>
		public bool bCommandType ;
		public string orgSymbolName ;
		public string symbolName ;
		public bool bRegFuncCmd ;
		public CommandState cmdState ;

		protected ArxAdsData () {}

		/// <summary>
		/// Only cmdDefs and the command type are set here; the name is filled in later, for example
		/// by ParseDefinition.
		/// </summary>
		public ArxAdsData (ArxCmdDefs defs)
		{
			cmdDefs = defs ;
			bCommandType = false ;
		}

		public ArxAdsData (ref ArxAdsData ads)
		{
			cmdDefs = ads.cmdDefs ;
			bCommandType = ads.bCommandType ;
			symbolName = orgSymbolName = ads.symbolName ;
			bRegFuncCmd = ads.bRegFuncCmd ;
			cmdState = CommandState.Normal ;
		}

		public bool IsDirty ()
		{
			return (cmdState != CommandState.Normal) ;
		}

		/// <summary>
		/// cmdDef holds one parsed macro: element 0 is its text, element 2 the symbol name and
		/// element 3 the registration argument. The name is lowercased before it becomes the
		/// original name, so a later rename compares lowercase names.
		/// </summary>
		public void ParseDefinition (Array cmdDef)
		{
			bCommandType = false ;
			symbolName = (string) cmdDef.GetValue (2) ;
			symbolName = symbolName.ToLower () ;
			orgSymbolName = symbolName ;
			if (((string) cmdDef.GetValue (0)).IndexOf ("ACED_ADSCOMMAND_ENTRY_AUTO") != -1)
			{
				bCommandType = true ;
			}
			// Only the exact lowercase "true" sets the flag; the lowercased bool written by
			// ImplCommandMacro reads back the same way.
			bRegFuncCmd = ((string) cmdDef.GetValue (3) == "true") ;
			cmdState = CommandState.Normal ;
		}
		public string ImplCommandMacro (string className)
		{
			// Example: class CMyApp, symbol foo, bRegFuncCmd true and bCommandType false give
			// "ACED_ADSSYMBOL_ENTRY_AUTO(CMyApp, foo, true)".
			return (bCommandType ? "ACED_ADSCOMMAND_ENTRY_AUTO(" : "ACED_ADSSYMBOL_ENTRY_AUTO(") + className + ", " + symbolName + ", " + bRegFuncCmd.ToString ().ToLower () + ")" ;
		}

		public void ImplCommandHandler (VCCodeClass vcClass)
		{
			// As for ARX commands, a failed lookup of ads_ plus the symbol name is what triggers
			// adding the stub, so existing code is kept.
			try
			{
				vcClass.Functions.Item ("ads_" + symbolName) ;
			}
			catch
			{
				VCCodeFunction proto ;
				proto = vcClass.AddFunction ("ads_" + symbolName, vsCMFunction.vsCMFunctionFunction, "static int", -1, vsCMAccess.vsCMAccessPublic, null) as VCCodeFunction ;
				proto.Comment = "----- ads_" + symbolName + " symbol (do not rename)" ;
				// The stub reads the arguments, returns void to the caller and returns RSRSLT, as
				// a template for the user to complete.
				proto.BodyText =
					"//----- Remove the following line if you do not expect any argument for this ADS function\r\n" +
					"struct resbuf *pArgs =acedGetArgs () ;\r\n\r\n" +
					"// TODO: add your code here\r\n\r\n" +
					"// TODO: Replace the following line by your returned value if any\r\n" +
					"acedRetVoid () ;\r\n\r\nreturn (RSRSLT) ;\r\n" ;
			}
		}
	}


	///////////////////////
	//// ArxCmds class ///
	///////////////////////

	/// <summary>
	/// Summary description for ArxCmds.
	/// </summary>
	public class ArxCmds
	{
		//// Private fields
		protected EnvDTE._DTE devenv ;
		/// <summary>
		/// One slot per active solution project, in project order; slots stay null for projects
		/// that are not ARX applications or whose definitions did not load.
		/// </summary>
		public Array projectsDefs ;

		protected ArxCmds () {}

		public ArxCmds (EnvDTE._DTE devenvObj)
		{
			devenv = devenvObj ;
		}

		/// <summary>
		/// Runs the whole edit cycle: read definitions, show the dialog, write back on OK, then
		/// optionally open the handler. Exec returns true on every path, including Cancel and any
		/// exception raised while writing or navigating.
		/// </summary>
		public bool Exec (object varIn, object varOut)
		{
			ReadCommands () ;
			ArxCmdsDlg dlg = new ArxCmdsDlg (devenv, ref projectsDefs) ;
			if (dlg.ShowDialog () == DialogResult.OK)
			{
				try
				{
					////// Write the definitions into project files
					dlg.Dispose () ;
					// The write happens before navigation, so the handler stubs it adds exist when
					// the code model is searched below.
					WriteCommands () ;

					////// Show the corresponding code for the command double clicked ?
					string name ;
					Project project ;
					ArxCmdDefs cmdDefs ;
					name = "" ;
					project = null ;
					// When no ARX command was double-clicked, the ADS entry is used; the handler
					// name is built the same way ImplCommandHandler builds it.
					if (dlg.cmdDblClick != null)
					{
						cmdDefs = dlg.cmdDblClick.group.cmdDefs ;
						project = dlg.cmdDblClick.group.cmdDefs.project ;
						name = dlg.cmdDblClick.group.name + dlg.cmdDblClick.internationalName ;
					}
					else
					{
						cmdDefs = dlg.adsDblClick.cmdDefs ;
						project = dlg.adsDblClick.cmdDefs.project ;
						name = "ads_" + dlg.adsDblClick.symbolName ;
					}
					VCCodeModel vcCodeModel = project.CodeModel as VCCodeModel ;
					// Looks up the member by its full name appClassName::name and takes the first
					// match.
					CodeElement classElement = vcCodeModel.CodeElementFromFullName (cmdDefs.appClassName + "::" + name).Item (1) ;
					if (classElement != null)
					{
						VCCodeElement vcClassElement = classElement as VCCodeElement ;
						Window window = null ;
						// Opens the file when it is not open yet, otherwise reuses the window of
						// its project item, so the file is not opened twice.
						if (!classElement.DTE.ItemOperations.IsFileOpen (vcClassElement.File, Constants.vsViewKindCode))
						{
							window = classElement.DTE.ItemOperations.OpenFile (vcClassElement.File, Constants.vsViewKindCode) ;
						}
						else
						{
							window = classElement.DTE.Windows.Item (classElement.ProjectItem) ;
						}
						window.Activate () ;
						// Scrolls the element into view, puts the caret at its start and selects
						// that line.
						classElement.StartPoint.TryToShow (vsPaneShowHow.vsPaneShowAsIs, classElement.EndPoint) ;
						(classElement.DTE.ActiveDocument.Selection as TextSelection).MoveToPoint (classElement.StartPoint, false) ;
						(classElement.DTE.ActiveDocument.Selection as TextSelection).SelectLine () ;
					}
					return true ;
				}
				catch
				{
					return (true) ;
				}
			}
			else
			{
				dlg.Dispose () ;
				return (true) ;
			}
		}

		/// <summary>
		/// Rebuilds projectsDefs from the currently selected solution projects; the array is sized
		/// for all of them, even those that are skipped.
		/// </summary>
		protected void ReadCommands ()
		{
			Array currentProjects ;
			currentProjects = devenv.ActiveSolutionProjects as Array ;
			projectsDefs = Array.CreateInstance (typeof (ArxCmdDefs), currentProjects.Length) ;
			for (int i = currentProjects.GetLowerBound (0) ; i <= currentProjects.GetUpperBound (0) ; i++)
			{
				Project project = (Project) currentProjects.GetValue (i) ;
				// Only projects of this kind string are inspected; the cast to VCProject below
				// relies on that check.
				if (project.Kind == "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}")
				{
					VCProject vcProject ;
					vcProject = project.Object as VCProject ;

					VCConfiguration vcConfiguration ;
					// Only the first configuration's compiler settings are checked for the
					// _ACRXAPP definition.
					vcConfiguration = (vcProject.Configurations as IVCCollection).Item (1) as VCConfiguration ;

					VCCLCompilerTool compilerTool ;
					compilerTool = ((vcConfiguration.Tools as IVCCollection).Item ("VCCLCompilerTool") as VCCLCompilerTool) ;

					if (compilerTool.PreprocessorDefinitions.IndexOf ("_ACRXAPP") != -1)
					{
						ProjectItem projectItem ;
						// The project must contain acrxEntryPoint.cpp; its definitions are read
						// from that file and stored only if LoadDefinitions succeeds.
						projectItem = project.ProjectItems.Item ("acrxEntryPoint.cpp") ;
						if (projectItem != null)
						{
							ArxCmdDefs defs ;
							defs = new ArxCmdDefs () ;
							defs.projectName = project.Name ;
							defs.project = project ;
							if (defs.LoadDefinitions (projectItem))
							{
								projectsDefs.SetValue (defs, i) ;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes back only projects whose definitions changed; null slots left by ReadCommands are
		/// skipped.
		/// </summary>
		protected void WriteCommands ()
		{
			IEnumerator projects ;
			projects = projectsDefs.GetEnumerator () ;
			while (projects.MoveNext ())
			{
				ArxCmdDefs defs = projects.Current as ArxCmdDefs ;
				if ((defs != null) && defs.IsDirty ())
				{
					ProjectItem projectItem ;
					projectItem = defs.project.ProjectItems.Item ("acrxEntryPoint.cpp") ;
					defs.ImplementDefinitions (projectItem) ;
					VCFileCodeModel vcFileCodeModel;
					vcFileCodeModel = (VCFileCodeModel) projectItem.FileCodeModel ;
					// Synchronize refreshes the file's code model after the edit, so the lookup of
					// handlers in Exec sees the new code.
					vcFileCodeModel.Synchronize () ;
				}
			}
		}
	}


	////////////////////////////////
	//// ArxCmdsListCtrlDef class ///
	////////////////////////////////
	
	/// <summary>
	/// Summary description for ArxCmdsListCtrlDef.
	/// </summary>
	public class ArxCmdsListCtrlDef
	{
		/// <summary>
		/// Selects which editor a list column uses: a text box, a combo or a checked list box.
		/// </summary>
		public enum ColumnType
		{
			Editbox			= 0,
			Combobox		= 1,
			Checklistbox	= 2
		}
		public int			colIndex ;
		public ColumnType	colType ;
		public string[]		colValues ;
		public int			lengthLimit ;
		public bool			bCaseSensitive ;
		public ArxCmdsListCtrlDef ()
		{
			// The defaults are -1 for colIndex and lengthLimit, an edit box, no value list and
			// case-sensitive comparison.
			colIndex = -1 ;
			colType = ColumnType.Editbox ;
			colValues = null ;
			lengthLimit = -1 ;
			bCaseSensitive = true ;
		}
	}


	/////////////////////////////////
	//// ArxCmdsTextBoxCtrl class ///
	/////////////////////////////////

	/// <summary>
	/// Summary description for ArxCmdsTextBoxCtrl.
	/// </summary>
	public class ArxCmdsTextBoxCtrl : System.Windows.Forms.TextBox
	{
		/// <summary>
		/// Cleared by Escape and reset on every focus gain; it decides whether losing focus saves
		/// the text.
		/// </summary>
		private bool	validEntry ;

		public ArxCmdsTextBoxCtrl() {}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			validEntry = true ;
		}

		/// <summary>
		/// Every way out of the editor goes through here: the box hides and, unless Escape was
		/// pressed, hands its text to the parent list.
		/// </summary>
		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e) ;
			Hide () ;
			if (validEntry)
			{
				((ArxCmdsListCtrl) Parent).SaveText (Text) ;
			}
		}

		public override bool PreProcessMessage(ref Message msg)
		{
			if (msg.Msg == 0x0100) // WM_KEYDOWN
			{
				// Enter and Escape move focus to the parent, which runs OnLostFocus; returning
				// true keeps the key from being processed further.
				if (((int) msg.WParam == 13) || // VK_RETURN
					((int) msg.WParam == 27))   // VK_ESCAPE
				{
					if ((int) msg.WParam == 27)
					{
						validEntry = false ;
					}
					Parent.Focus () ;
					return true ;
				}
			}
			return (base.PreProcessMessage(ref msg));
		}
	}


	///////////////////////////////////
	//// ArxCmdsComboListBoxCtrl class ///
	///////////////////////////////////

	/// <summary>
	/// Summary description for ArxCmdsComboListBoxCtrl.
	/// </summary>
	public class ArxCmdsComboListBoxCtrl : System.Windows.Forms.ListBox
	{
		/// <summary>
		/// The combo currently served by this list; while it is null, selection changes are
		/// ignored.
		/// </summary>
		public ArxCmdsComboCtrl ownercombo ;
		public ArxCmdsComboListBoxCtrl() {}

		/// <summary>
		/// Clicking elsewhere closes the list and gives focus back to the combo, so the combo's own
		/// focus-loss logic decides whether to save.
		/// </summary>
		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			Hide () ;
			if (ownercombo != null)
			{
				ownercombo.Focus () ;
			}
		}
		/// <summary>
		/// Choosing an item copies it to the combo, refocuses the combo and closes the list.
		/// </summary>
		protected override void OnSelectedValueChanged(EventArgs e)
		{
			base.OnSelectedValueChanged(e);
			if (ownercombo != null)
			{
				ownercombo.Text = Text ;
				ownercombo.Focus () ;
				Hide () ;
			}
		}
	}


	/////////////////////////////////
	//// ArxCmdsComboCtrl class ///
	/////////////////////////////////

	/// <summary>
	/// Summary description for ArxCmdsComboCtrl.
	/// </summary>
	public class ArxCmdsComboCtrl : System.Windows.Forms.Control
	{
		/// <summary>
		/// listboxDisplayed tracks whether the shared drop-down list is open; it also selects the
		/// pushed or normal look of the button.
		/// </summary>
		private bool validEntry, listboxDisplayed ;
		private ArxCmdsComboListBoxCtrl	listbox ;
		/// <summary>
		/// The choices for this combo; OnMouseDown copies them into the shared list box each time
		/// it opens.
		/// </summary>
		public System.Windows.Forms.ListBox.ObjectCollection Items ;

		protected ArxCmdsComboCtrl () {}

		public ArxCmdsComboCtrl (ArxCmdsComboListBoxCtrl listboxCtrl)
		{
			validEntry = true ;
			listboxDisplayed = false ;
			listbox = listboxCtrl ;
			Items = new ListBox.ObjectCollection (listbox) ;
		}

		protected override void OnGotFocus (EventArgs e)
		{
			base.OnGotFocus (e) ;
			// Focus returns here when the list closes, so the button is redrawn unpushed and the
			// entry is valid again.
			listboxDisplayed = false ;
			Invalidate (false) ;
			validEntry = true ;
		}

		protected override void OnLostFocus (EventArgs e)
		{
			base.OnLostFocus (e) ;
			// Focus moving to the open list is not an end of editing, so the combo neither hides
			// nor saves in that case.
			if (!listboxDisplayed)
			{
				Hide () ;
				if (validEntry)
				{
					((ArxCmdsListCtrl) Parent).SaveText (Text) ;
				}
			}
		}

		protected override void OnMouseDown (MouseEventArgs e)
		{
			base.OnMouseDown (e);

			// A click toggles the list: it opens it under or above the combo and focuses it, or
			// closes it and takes focus back.
			if (!listboxDisplayed)
			{
				listboxDisplayed = true ;
				listbox.ownercombo = null ;
				Rectangle bounds = CalculateListboxBounds () ;
				// The bounds are computed from this combo's Items before they are copied into the
				// list box.
				listbox.SetBounds (bounds.Left, bounds.Top, bounds.Width, bounds.Height) ;
				listbox.Items.Clear () ;
				listbox.Items.AddRange (Items) ;
				// Clearing and selecting the current text fire OnSelectedValueChanged in the list
				// box. ownercombo is unset before and assigned only afterwards, so that they neither
				// change the text nor close the list straight away.
				listbox.SelectedItem = Text ;
				listbox.ownercombo = this ;
				listbox.Show () ;
				listbox.Focus () ;
				Invalidate (false) ;
			}
			else
			{
				listboxDisplayed = false ;
				listbox.Hide () ;
				Focus () ;
				Invalidate (false) ;
			}
		}

		public override bool PreProcessMessage(ref Message msg)
		{
			if (msg.Msg == 0x0100) // WM_KEYDOWN
			{
				if (((int) msg.WParam == 13) || // VK_RETURN
					((int) msg.WParam == 27))   // VK_ESCAPE
				{
					// Unlike the text box, the combo does not move focus itself; Escape only marks
					// the entry as not to be saved.
					if ((int) msg.WParam == 27)
					{
						validEntry = false ;
					}
					return true ;
				}
			}
			return (base.PreProcessMessage(ref msg));
		}

		protected override void OnPaint (PaintEventArgs e)
		{
			base.OnPaint (e);

			// Mapping Bounds from parent coordinates to screen and back to this control's client
			// coordinates gives the control's own area, in which the text and button are drawn.
			Rectangle area = Bounds ;
			area = Parent.RectangleToScreen (area) ;
			area = RectangleToClient (area) ;
			RectangleF boundssF = new RectangleF (area.Left, area.Top, area.Width, area.Height) ;
			SolidBrush brush = new SolidBrush (Color.Black) ;
			e.Graphics.DrawString (Text, Font, brush, boundssF) ;
			brush.Dispose () ;

			// The button is a square as tall as the control at its right edge: for a 120x20
			// control it spans x 100 to 120.
			Rectangle buttonBounds = new Rectangle (area.Right - area.Height, area.Top, area.Height, area.Height) ;
			ControlPaint.DrawComboButton (e.Graphics, buttonBounds , (listboxDisplayed ? ButtonState.Pushed : ButtonState.Normal)) ;
		}

		/// <summary>
		/// Picks the list's place in parent coordinates: as wide as the longest item, at least as
		/// wide as the combo and at most as wide as the parent. It shows up to eight items below
		/// the combo, shortened or moved above when that space is too small.
		/// </summary>
		private Rectangle CalculateListboxBounds ()
		{
			////// Initializations
			Label measureLabel = new Label () ;
			measureLabel.Visible = false ;
			measureLabel.Parent = Parent ;
			measureLabel.AutoSize = true ;
			measureLabel.Location = new Point (0, 0) ;
			int ww = 0 ;
			// A hidden auto-sized label measures each item's text width; the widest one wins.
			foreach (string item in Items)
			{
				measureLabel.Text = item ;
				measureLabel.Invalidate (false) ;
				Rectangle r = measureLabel.Bounds ;
				ww = Math.Max (r.Width, ww) ;
			}
			measureLabel.Dispose () ;

			////// Calculate size of ListBox (avoid internal scrollbar which would fall under BOA toolbar)
			int delta = 2 * SystemInformation.BorderSize.Height ;
			int nbItems = Math.Min (8, Items.Count) ;
			// Example: ItemHeight 13 and border height 1 give delta 2; with ten items nbItems is 8
			// and hh is 106.
			int hh = nbItems * listbox.ItemHeight + delta ;

			////// Default button position and size (same as combobox)
			Rectangle bounds = Bounds ;
			ww = Math.Max (bounds.Width, ww) ;

			////// Check if outside parent client left-right bounds ?
			Rectangle parentBounds = new Rectangle (new Point (0, 0), Parent.ClientSize) ;
			ww = Math.Min (ww, parentBounds.Width) ;
			Rectangle boxBounds = new Rectangle (bounds.Left, bounds.Bottom, ww, hh) ;
			if (boxBounds.Right > parentBounds.Right)
			{
				// Shifts the list left so its right edge meets the parent's right edge; the width
				// was already capped to the parent width.
				boxBounds.Offset (parentBounds.Right - boxBounds.Right, 0) ;
			}

			////// Check if outside parent client top-bottom bounds ?
			if (boxBounds.Bottom > parentBounds.Bottom)
			{
				////// Check if we can shorten the listbox (only if more than 4 items)
				if ((nbItems > 4) && (((4 * listbox.ItemHeight) + delta) <= (parentBounds.Bottom - bounds.Bottom)))
				{
					nbItems = (parentBounds.Bottom - bounds.Bottom - delta) / listbox.ItemHeight ;
					hh = nbItems * listbox.ItemHeight + delta ;
					boxBounds = new Rectangle (boxBounds.Left, boxBounds.Top, boxBounds.Width, hh) ;
				}
				////// Else we try to put it above its parent - if not we try to shorten it to see if it fits - otherwise we let it be clipped
				else
				{
					////// Check up if too high
					if (hh <= (bounds.Top - parentBounds.Top))
					{
						boxBounds = new Rectangle (boxBounds.Left, bounds.Top - hh, boxBounds.Width, hh) ;
					}
					else
					{
						////// Check up if we can shorten it
						if ((nbItems > 4) && (((4 * listbox.ItemHeight) + delta) <= (bounds.Top - parentBounds.Top)))
						{
							nbItems = (bounds.Top - parentBounds.Top - delta) / listbox.ItemHeight ;
							hh = nbItems * listbox.ItemHeight + delta ;
							boxBounds = new Rectangle (boxBounds.Left, bounds.Top - hh, boxBounds.Width, hh) ;
						}
					}
				}
			}
			return (boxBounds) ;
		}
	}


	///////////////////////////////////
	//// ArxCmdsCheckListBoxCtrl class ///
	///////////////////////////////////

	/// <summary>
	/// Summary description for ArxCmdsCheckListBoxCtrl.
	/// </summary>
	public class ArxCmdsCheckListBoxCtrl : System.Windows.Forms.CheckedListBox
	{
		/// <summary>
		/// Cleared by Escape and reset on focus gain; it decides whether the checked values are
		/// saved.
		/// </summary>
		private bool validEntry ;

		public ArxCmdsCheckListBoxCtrl() {}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			validEntry = true ;
		}

		/// <summary>
		/// Joins the bracketed part of each checked item with " | "; items checked as "Foo [X]" and
		/// "Bar [Y]" give "X | Y". Items without both brackets are skipped, and with nothing
		/// checked the saved text is empty.
		/// </summary>
		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e) ;
			Hide () ;
			if (validEntry)
			{
				string val = "" ;
				foreach (int index in CheckedIndices)
				{
					string item = (string) Items [index] ;
					// LastIndexOf takes the last bracket pair, so only the final bracketed part of
					// an item is used.
					int left = item.LastIndexOf ('[') ;
					int right = item.LastIndexOf (']') ;
					if ((left != -1) && (right != -1))
					{
						if (val.Length > 0)
						{
							val += " | " ;
						}
						val += item.Substring (left + 1, right - left - 1) ;
					}
				}
				((ArxCmdsListCtrl) Parent).SaveText (val) ;
			}
		}

		public override bool PreProcessMessage(ref Message msg)
		{
			if (msg.Msg == 0x0100) // WM_KEYDOWN
			{
				// Enter and Escape move focus to the parent, which runs OnLostFocus; Escape makes
				// it skip saving.
				if (((int) msg.WParam == 13) || // VK_RETURN
					((int) msg.WParam == 27))   // VK_ESCAPE
				{
					if ((int) msg.WParam == 27)
					{
						validEntry = false ;
					}
					Parent.Focus () ;
					return true ;
				}
			}
			return (base.PreProcessMessage(ref msg));
		}

		/// <summary>
		/// Uses the same placement rules as the combo's drop-down, but relative to the given cell
		/// rectangle and with this control's own item height.
		/// </summary>
		public Rectangle CalculateListboxBounds (Rectangle cellRect)
		{
			////// Initializations
			Label measureLabel = new Label () ;
			measureLabel.Visible = false ;
			measureLabel.Parent = Parent ;
			measureLabel.AutoSize = true ;
			measureLabel.Location = new Point (0, 0) ;
			int ww = 0 ;
			foreach (string item in Items)
			{
				measureLabel.Text = item ;
				measureLabel.Invalidate (false) ;
				Rectangle r = measureLabel.Bounds ;
				ww = Math.Max (r.Width, ww) ;
			}
			measureLabel.Dispose () ;

			////// Calculate size of ListBox (avoid internal scrollbar which would fall under BOA toolbar)
			int delta = 2 * SystemInformation.BorderSize.Height ;
			// At most eight rows are shown before the space checks below.
			int nbItems = Math.Min (8, Items.Count) ;
			int hh = nbItems * this.ItemHeight + delta ;

			ww = Math.Max (cellRect.Width, ww) ;

			////// Check if outside parent client left-right bounds ?
			Rectangle parentBounds = new Rectangle (new Point (0, 0), Parent.ClientSize) ;
			ww = Math.Min (ww, parentBounds.Width) ;
			// The list starts just under the cell, as wide as its widest item but no narrower than
			// the cell.
			Rectangle boxBounds = new Rectangle (cellRect.Left, cellRect.Bottom, ww, hh) ;
			if (boxBounds.Right > parentBounds.Right)
			{
				boxBounds.Offset (parentBounds.Right - boxBounds.Right, 0) ;
			}

			////// Check if outside parent client top-bottom bounds ?
			if (boxBounds.Bottom > parentBounds.Bottom)
			{
				////// Check if we can shorten the listbox (only if more than 4 items)
				if ((nbItems > 4) && (((4 * this.ItemHeight) + delta) <= (parentBounds.Bottom - cellRect.Bottom)))
				{
					nbItems = (parentBounds.Bottom - cellRect.Bottom - delta) / this.ItemHeight ;
					hh = nbItems * this.ItemHeight + delta ;
					boxBounds = new Rectangle (boxBounds.Left, boxBounds.Top, boxBounds.Width, hh) ;
				}
				////// Else we try to put it above its parent - if not we try to shorten it to see if it fits - otherwise we let it be clipped
				else
				{
					////// Check up if too high
					if (hh <= (cellRect.Top - parentBounds.Top))
					{
						boxBounds = new Rectangle (boxBounds.Left, cellRect.Top - hh, boxBounds.Width, hh) ;
					}
					else
					{
						////// Check up if we can shorten it
						if ((nbItems > 4) && (((4 * this.ItemHeight) + delta) <= (cellRect.Top - parentBounds.Top)))
						{
							nbItems = (cellRect.Top - parentBounds.Top - delta) / this.ItemHeight ;
							hh = nbItems * this.ItemHeight + delta ;
							boxBounds = new Rectangle (boxBounds.Left, cellRect.Top - hh, boxBounds.Width, hh) ;
						}
					}
				}
			}
			return (boxBounds) ;
		}
	}
}
