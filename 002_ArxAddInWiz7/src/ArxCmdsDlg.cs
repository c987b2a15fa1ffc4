/*
 * Shows a modal dialog for viewing and editing, per project, the ObjectARX commands and ADS
 * symbols held in ArxCmdDefs objects, in two editable list views. On load the project combo box is
 * filled from the projectsDefs array, and the selected project's commands and symbols become list
 * items whose Tag points back at their data object. Edits stay in item texts and background
 * colours until SaveDataFromControl copies them back and sets state flags; it runs before each
 * project switch, on OK and on double-click. A double-click also records the chosen entry in a
 * public field and closes the dialog with OK.
 */
namespace ArxAddInWiz7 {
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using Microsoft.VisualStudio.VCCodeModel;
	using EnvDTE;

	public class ArxCmdsDlg : Form {
		private Button OkButtonCtrl;
		private Button CancelButtonCtrl;
		/// <summary>
		/// Holds one row per command; its column order must match the SubItems indices used by
		/// AddArxCommand and SaveDataFromControl.
		/// </summary>
		private ArxCmdsListCtrl CommandList;
		private ColumnHeader group;
		private ColumnHeader intCmd;
		private ColumnHeader locCmd;
		private ColumnHeader context;
		private ColumnHeader runningMode;
		private ColumnHeader lockingMode;
		private ColumnHeader properties;
		private ContextMenu CommandListContextMenu;
		private MenuItem mnuItemNew;
		private MenuItem mnuItemDuplicate;
		private MenuItem mnuItemDel;
		private ComboBox projectList;
		private Label projectLabel;
		private Label commandListLabel;
		/// <summary>
		/// Holds one row per ADS symbol, with columns for type, symbol name and the invoke flag.
		/// </summary>
		private ArxCmdsListCtrl AdsSymbolList;
		private ColumnHeader adsName;
		private ColumnHeader adsType;
		private ColumnHeader adsRegfunc;
		private ContextMenu AdsSymbolListContextMenu;
		private MenuItem mnuAdsItemNew;
		private MenuItem mnuAdsItemDuplicate;
		private MenuItem mnuAdsItemDel;
		private Label adsSymbolListLabel;
		private ToolTip toolTip;

		// the global data
		protected EnvDTE._DTE devenv;
		/// <summary>
		/// Array of ArxCmdDefs, one per project; null entries are skipped wherever it is walked.
		/// </summary>
		protected Array projectsDefs;

		// the list to store the entered information
		//-----------------------------------------------------
		// columns definitions
		// groupname
		// command name in english
		// command name in localized
		// application/document
		// transpaent/modal
		// locking mode
		// properties:
		// disable at load
		// use pickset
		// redraw at end
		// lock commandline
		// not concurrent
		// not in perspective
		// not in model space
		// not in paper space
		// plot only
		// not in oem
		// no new stack
		private ArxCmdsListCtrlDef groupDef;
		private ArxCmdsListCtrlDef intCmdDef;
		private ArxCmdsListCtrlDef locCmdDef;
		private ArxCmdsListCtrlDef contextDef;
		private ArxCmdsListCtrlDef runningModeDef;
		private ArxCmdsListCtrlDef lockingModeDef;
		private ArxCmdsListCtrlDef propertiesDef;
 		/// <summary>
 		/// Column definitions for the ADS list, handed to AdsSymbolList.colsDef in the constructor.
 		/// </summary>
 		private ArxCmdsListCtrlDef adsTypeDef;
		private ArxCmdsListCtrlDef adsNameDef;
		private ArxCmdsListCtrlDef adsRegfuncDef;

		// command that call for choice
		public ArxCmdData cmdDblClick;
		/// <summary>
		/// Set by a double-click to the data object of the first selected row in the matching list;
		/// both stay null otherwise, so the caller can tell which list, if any, closed the dialog.
		/// </summary>
		public ArxAdsData adsDblClick;

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Leaves the form without controls: InitializeComponent is not called, so the lists and
		/// column definitions stay unset.
		/// </summary>
		protected ArxCmdsDlg() {}

		/// <summary>
		/// Stores the host environment and project definitions, builds the controls, then takes
		/// each column definition's colIndex from its header, which only works after
		/// InitializeComponent has created the headers and added them to the lists.
		/// </summary>
		public ArxCmdsDlg(EnvDTE._DTE devenvObj, ref Array projectsDefsObj) {
			// store the data
			devenv = devenvObj;
			projectsDefs = projectsDefsObj;
			// Cleared so a dialog closed by OK or Cancel without a double-click reports no chosen
			// entry.
			cmdDblClick = null;
			adsDblClick = null;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			//
			// Initialize all the column definitions
			//
			groupDef = new ArxCmdsListCtrlDef();
			// Each definition ties a column index to an editor kind, its allowed values and, for
			// the text columns here, a length limit of 30.
			groupDef.colIndex = group.Index;
			groupDef.colType = ArxCmdsListCtrlDef.ColumnType.Editbox;
			groupDef.colValues = new string[0];
			groupDef.lengthLimit = 30;
			intCmdDef = new ArxCmdsListCtrlDef();
			intCmdDef.colIndex = intCmd.Index;
			intCmdDef.colType = ArxCmdsListCtrlDef.ColumnType.Editbox;
			intCmdDef.colValues = new string[0];
			intCmdDef.lengthLimit = 30;
			locCmdDef = new ArxCmdsListCtrlDef();
			locCmdDef.colIndex = locCmd.Index;
			locCmdDef.colType = ArxCmdsListCtrlDef.ColumnType.Editbox;
			locCmdDef.colValues = new string[0];
			locCmdDef.lengthLimit = 30;
			contextDef = new ArxCmdsListCtrlDef();
			contextDef.colIndex = context.Index;
			contextDef.colType = ArxCmdsListCtrlDef.ColumnType.Combobox;
			// Order matters: index 1 (Application) is what AddArxCommand writes when
			// bApplicationContext is true and what SaveDataFromControl compares against.
			contextDef.colValues = new string[2] { "Document", "Application" };
			runningModeDef = new ArxCmdsListCtrlDef();
			runningModeDef.colIndex = runningMode.Index;
			runningModeDef.colType = ArxCmdsListCtrlDef.ColumnType.Combobox;
			// Index 0 (Transparent) stands for bTransparent being true, both when rows are built
			// and when they are read back.
			runningModeDef.colValues = new string[2] { "Transparent", "Modal" };
			lockingModeDef = new ArxCmdsListCtrlDef();
			lockingModeDef.colIndex = lockingMode.Index;
			lockingModeDef.colType = ArxCmdsListCtrlDef.ColumnType.Combobox;
			// Positions 0 to 3 are the integer values of ArxCmdData.LockingModeEnum, used both to
			// display lockMode and to parse it back.
			lockingModeDef.colValues = new string[4] { "Shared Write", "Shared Read", "Exclusive Write", "Exclusive Read" };
			propertiesDef = new ArxCmdsListCtrlDef();
			propertiesDef.colIndex = properties.Index;
			propertiesDef.colType = ArxCmdsListCtrlDef.ColumnType.Checklistbox;
			// The bracketed flag name in each entry is the token SaveDataFromControl searches for
			// with IndexOf in the properties text; this order need not match the order in which
			// AddArxCommand builds that text.
			propertiesDef.colValues = new string[13] { "Disabled at load time [ACRX_CMD_UNDEFINED]",
				"Accept pickfirst selection [ACRX_CMD_USEPICKSET]",
				"Redraw pickfirst selection at end [ACRX_CMD_REDRAW]",
				"Lock command line [ACRX_CMD_NOINTERNALLOCK]",
				"Cannot run concurrently [ACRX_CMD_NOMULTIPLE]",
				"Cannot run in perspective mode [ACRX_CMD_NOPERSPECTIVE]",
				"Cannot run in Model Space [ACRX_CMD_NOTILEMODE]",
				"Cannot run in Paper Space [ACRX_CMD_NOPAPERSPACE]",
				"Plot only command [ACRX_CMD_PLOTONLY]",
				"Shouldn't run in OEM versions [ACRX_CMD_NOOEM]",
				"No new stack (internal) [ACRX_CMD_NONEWSTACK]",
				"Supports OPM display of command properties [ACRX_CMD_INTERRUPTIBLE]",
				"Command does not become default [ACRX_CMD_NOHISTORY]" };
			// The definitions are given in the same order as the CommandList columns.
			CommandList.colsDef
				= new ArxCmdsListCtrlDef[] { groupDef, intCmdDef,
				locCmdDef, contextDef, runningModeDef, lockingModeDef, propertiesDef };
			// for ads
			adsTypeDef = new ArxCmdsListCtrlDef();
			adsTypeDef.colIndex = adsType.Index;
			adsTypeDef.colType = ArxCmdsListCtrlDef.ColumnType.Combobox;
			// Index 1 is shown when bCommandType is true and index 0 otherwise;
			// SaveDataFromControl treats only the index 1 string as true.
			adsTypeDef.colValues = new string[] { "", "c:" };
			adsNameDef = new ArxCmdsListCtrlDef();
			adsNameDef.colIndex = adsName.Index;
			adsNameDef.colType = ArxCmdsListCtrlDef.ColumnType.Editbox;
			adsNameDef.colValues = new string[0];
			// Only the symbol-name definition sets bCaseSensitive to false; the others leave it at
			// its default.
			adsNameDef.bCaseSensitive = false;
			adsRegfuncDef = new ArxCmdsListCtrlDef();
			adsRegfuncDef.colIndex = adsRegfunc.Index;
			adsRegfuncDef.colType = ArxCmdsListCtrlDef.ColumnType.Combobox;
			// Mirrors bRegFuncCmd: index 1 for true, index 0 for false.
			adsRegfuncDef.colValues = new string[] { "False", "True" };
			AdsSymbolList.colsDef = new ArxCmdsListCtrlDef[] { adsTypeDef, adsNameDef, adsRegfuncDef };
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposes the component container, which owns the tool tip, only on explicit
			// disposal, then lets the form dispose its controls.
			if( disposing ) {
				if (components != null) 
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.OkButtonCtrl = new System.Windows.Forms.Button();
			this.CancelButtonCtrl = new System.Windows.Forms.Button();
			this.CommandList = new ArxCmdsListCtrl();
			this.group = new System.Windows.Forms.ColumnHeader();
			this.intCmd = new System.Windows.Forms.ColumnHeader();
			this.locCmd = new System.Windows.Forms.ColumnHeader();
			this.context = new System.Windows.Forms.ColumnHeader();
			this.runningMode = new System.Windows.Forms.ColumnHeader();
			this.lockingMode = new System.Windows.Forms.ColumnHeader();
			this.properties = new System.Windows.Forms.ColumnHeader();
			this.CommandListContextMenu = new System.Windows.Forms.ContextMenu();
			this.mnuItemNew = new System.Windows.Forms.MenuItem();
			this.mnuItemDuplicate = new System.Windows.Forms.MenuItem();
			this.mnuItemDel = new System.Windows.Forms.MenuItem();
			this.commandListLabel = new System.Windows.Forms.Label();
			this.projectLabel = new System.Windows.Forms.Label();
			this.projectList = new System.Windows.Forms.ComboBox();
			this.AdsSymbolList = new ArxCmdsListCtrl();
			this.adsType = new System.Windows.Forms.ColumnHeader();
			this.adsName = new System.Windows.Forms.ColumnHeader();
			this.adsRegfunc = new System.Windows.Forms.ColumnHeader();
			this.AdsSymbolListContextMenu = new System.Windows.Forms.ContextMenu();
			this.mnuAdsItemNew = new System.Windows.Forms.MenuItem();
			this.mnuAdsItemDuplicate = new System.Windows.Forms.MenuItem();
			this.mnuAdsItemDel = new System.Windows.Forms.MenuItem();
			this.adsSymbolListLabel = new System.Windows.Forms.Label();
			this.toolTip = new System.Windows.Forms.ToolTip( this.components );
			this.SuspendLayout();
			// 
			// OkButtonCtrl
			// 
			this.OkButtonCtrl.Location = new System.Drawing.Point( 200, 456 );
			this.OkButtonCtrl.Name = "OkButtonCtrl";
			this.OkButtonCtrl.TabIndex = 9;
			this.OkButtonCtrl.Text = "Ok";
			this.OkButtonCtrl.Click += new EventHandler( this.OkButtonCtrl_Click );
			// 
			// CancelButtonCtrl
			// 
			this.CancelButtonCtrl.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelButtonCtrl.Location = new System.Drawing.Point( 288, 456 );
			this.CancelButtonCtrl.Name = "CancelButtonCtrl";
			this.CancelButtonCtrl.TabIndex = 10;
			this.CancelButtonCtrl.Text = "Cancel";
			this.CancelButtonCtrl.Click += new EventHandler( this.CancelButtonCtrl_Click );
			// 
			// CommandList
			// 
			this.CommandList.AutoArrange = false;
			this.CommandList.Columns.AddRange( new System.Windows.Forms.ColumnHeader[] {
																						this.group,
																						this.intCmd,
																						this.locCmd,
																						this.context,
																						this.runningMode,
																						this.lockingMode,
																						this.properties} );
			this.CommandList.ContextMenu = this.CommandListContextMenu;
			this.CommandList.FullRowSelect = true;
			this.CommandList.GridLines = true;
			this.CommandList.Location = new System.Drawing.Point( 8, 72 );
			this.CommandList.Name = "CommandList";
			this.CommandList.Size = new System.Drawing.Size( 544, 176 );
			this.CommandList.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.CommandList.TabIndex = 5;
			this.toolTip.SetToolTip( this.CommandList, "Right-click for options/Dbl-click to jump to code" );
			this.CommandList.View = System.Windows.Forms.View.Details;
			this.CommandList.DoubleClick += new EventHandler( this.CommandList_DoubleClick );
			// 
			// group
			// 
			this.group.Text = "Group";
			this.group.Width = 50;
			// 
			// intCmd
			// 
			this.intCmd.Text = "International Name";
			this.intCmd.Width = 93;
			// 
			// locCmd
			// 
			this.locCmd.Text = "Localized Name";
			this.locCmd.Width = 87;
			// 
			// context
			// 
			this.context.Text = "Context";
			this.context.Width = 50;
			// 
			// runningMode
			// 
			this.runningMode.Text = "Mode";
			this.runningMode.Width = 50;
			// 
			// lockingMode
			// 
			this.lockingMode.Text = "Locking";
			this.lockingMode.Width = 50;
			// 
			// properties
			// 
			this.properties.Text = "Other Properties";
			this.properties.Width = 160;
			// 
			// CommandListContextMenu
			// 
			this.CommandListContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																									this.mnuItemNew,
																									this.mnuItemDuplicate,
																									this.mnuItemDel});
			this.CommandListContextMenu.Popup += new EventHandler( this.CommandListContextMenu_Popup );
			// 
			// mnuItemNew
			// 
			this.mnuItemNew.Index = 0;
			this.mnuItemNew.Text = "&New";
			this.mnuItemNew.Click += new EventHandler( this.CommandList_NewArxCommand );
			// 
			// mnuItemDuplicate
			// 
			this.mnuItemDuplicate.Index = 1;
			this.mnuItemDuplicate.Text = "&Duplicate";
			this.mnuItemDuplicate.Click += new EventHandler( this.CommandList_DuplicateArxCommand );
			// 
			// mnuItemDel
			// 
			this.mnuItemDel.Index = 2;
			this.mnuItemDel.Text = "&Delete";
			this.mnuItemDel.Click += new EventHandler( this.CommandList_DelArxCommand );
			// 
			// commandListLabel
			// 
			this.commandListLabel.Location = new System.Drawing.Point( 8, 56 );
			this.commandListLabel.Name = "commandListLabel";
			this.commandListLabel.Size = new System.Drawing.Size( 160, 16 );
			this.commandListLabel.TabIndex = 3;
			this.commandListLabel.Text = "ARX command list:";
			// 
			// projectLabel
			// 
			this.projectLabel.Location = new System.Drawing.Point( 8, 8 );
			this.projectLabel.Name = "projectLabel";
			this.projectLabel.Size = new System.Drawing.Size( 48, 16 );
			this.projectLabel.TabIndex = 1;
			this.projectLabel.Text = "&Project:";
			// 
			// projectList
			// 
			this.projectList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.projectList.Location = new System.Drawing.Point( 8, 24 );
			this.projectList.Name = "projectList";
			this.projectList.Size = new System.Drawing.Size( 544, 21 );
			this.projectList.Sorted = true;
			this.projectList.TabIndex = 2;
			this.projectList.SelectionChangeCommitted += new EventHandler( this.projectList_SelectionChangeCommitted );
			// 
			// AdsSymbolList
			// 
			this.AdsSymbolList.AutoArrange = false;
			this.AdsSymbolList.Columns.AddRange( new System.Windows.Forms.ColumnHeader[] {
																							 this.adsType,
																							 this.adsName,
																							 this.adsRegfunc} );
			this.AdsSymbolList.ContextMenu = this.AdsSymbolListContextMenu;
			this.AdsSymbolList.FullRowSelect = true;
			this.AdsSymbolList.GridLines = true;
			this.AdsSymbolList.Location = new System.Drawing.Point( 8, 272 );
			this.AdsSymbolList.Name = "AdsSymbolList";
			this.AdsSymbolList.Size = new System.Drawing.Size( 544, 176 );
			this.AdsSymbolList.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.AdsSymbolList.TabIndex = 8;
			this.toolTip.SetToolTip( this.AdsSymbolList, "Right-click for options/Dbl-click to jump to code" );
			this.AdsSymbolList.View = System.Windows.Forms.View.Details;
			this.AdsSymbolList.DoubleClick += new EventHandler( this.AdsSymbolList_DoubleClick );
			// 
			// adsType
			// 
			this.adsType.Text = "Type";
			this.adsType.Width = 50;
			// 
			// adsName
			// 
			this.adsName.Text = "Symbol Name";
			this.adsName.Width = 130;
			// 
			// adsRegfunc
			// 
			this.adsRegfunc.Text = "Invoke\'able";
			// 
			// AdsSymbolListContextMenu
			// 
			this.AdsSymbolListContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																									  this.mnuAdsItemNew,
																									  this.mnuAdsItemDuplicate,
																									  this.mnuAdsItemDel});
			this.AdsSymbolListContextMenu.Popup += new EventHandler( this.AdsSymbolListContextMenu_Popup );
			// 
			// mnuAdsItemNew
			// 
			this.mnuAdsItemNew.Index = 0;
			this.mnuAdsItemNew.Text = "&New";
			this.mnuAdsItemNew.Click += new EventHandler( this.AdsSymbolList_NewAdsSymbol );
			// 
			// mnuAdsItemDuplicate
			// 
			this.mnuAdsItemDuplicate.Index = 1;
			this.mnuAdsItemDuplicate.Text = "&Duplicate";
			this.mnuAdsItemDuplicate.Click += new EventHandler( this.AdsSymbolList_DuplicateAdsSymbol );
			// 
			// mnuAdsItemDel
			// 
			this.mnuAdsItemDel.Index = 2;
			this.mnuAdsItemDel.Text = "&Delete";
			this.mnuAdsItemDel.Click += new EventHandler( this.AdsSymbolList_DelAdsSymbol );
			// 
			// adsSymbolListLabel
			// 
			this.adsSymbolListLabel.Location = new System.Drawing.Point( 8, 256 );
			this.adsSymbolListLabel.Name = "adsSymbolListLabel";
			this.adsSymbolListLabel.Size = new System.Drawing.Size( 160, 16 );
			this.adsSymbolListLabel.TabIndex = 6;
			this.adsSymbolListLabel.Text = "ADS symbols && commands:";
			// 
			// ArxCmdsDlg
			// 
			this.AcceptButton = this.OkButtonCtrl;
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.CancelButton = this.CancelButtonCtrl;
			this.ClientSize = new System.Drawing.Size( 560, 487 );
			this.Controls.AddRange( new System.Windows.Forms.Control[] {
																	   this.adsSymbolListLabel,
																	   this.AdsSymbolList,
																	   this.projectList,
																	   this.projectLabel,
																	   this.commandListLabel,
																	   this.CommandList,
																	   this.CancelButtonCtrl,
																	   this.OkButtonCtrl} );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ArxCmdsDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "ObjectARX Commands";
			this.Load += new EventHandler( this.ArxCmdsDlg_Load );
			this.ResumeLayout(false);

		}
		#endregion

		#region Lots of utility functions

		/// <summary>
		/// Keeps only ASCII letters, digits and underscores, then prefixes My when the result is
		/// empty or starts with a digit. For example "my-proj 2" becomes "myproj2", "3D tools"
		/// becomes "My3Dtools", and "--" becomes "My".
		/// </summary>
		public string CreateSafeName(string name) {
			string safeName = "";
			for (int i = 0; i < name.Length; ++i) {
				char ch = name[i];
				if ((ch >= 'A' && ch <= 'Z') ||
					(ch >= 'a' && ch <= 'z') ||
					ch == '_' ||
					(ch >= '0' && ch <= '9')) {
					safeName += ch;
				}
			}
			if (safeName == "")
				safeName = "My";
			else if (safeName[0] >= '0' && safeName[0] <= '9') {
				safeName = "My"+safeName;
			}
			return safeName;
		}

		/// <summary>
		/// Adds a row with the group name as item text and six subitems in column order, and
		/// returns it. Boolean and enum fields are shown as the column definitions' strings so
		/// SaveDataFromControl can map them back.
		/// </summary>
		public ListViewItem AddArxCommand(ArxCmdData cmd) {
			ListViewItem newItem = CommandList.Items.Add(cmd.group.name);
			newItem.Tag = cmd;
			newItem.UseItemStyleForSubItems = true;
			newItem.SubItems.Add(cmd.internationalName);
			newItem.SubItems.Add(cmd.localizedName);
			newItem.SubItems.Add(cmd.bApplicationContext ? contextDef.colValues[1] : contextDef.colValues[0]);
			newItem.SubItems.Add(cmd.bTransparent ? runningModeDef.colValues[0] : runningModeDef.colValues[1]);
			newItem.SubItems.Add(lockingModeDef.colValues[(int)cmd.lockMode]);
			// Builds a list joined by " | "; with bUsePickSet and bRedraw set it becomes " |
			// ACRX_CMD_USEPICKSET | ACRX_CMD_REDRAW", and Substring(3) strips the leading
			// separator. With no flags set it stays empty.
			string props = "";
			if (cmd.bUndefined) props += " | ACRX_CMD_UNDEFINED";
			if (cmd.bNoNewStack) props += " | ACRX_CMD_NONEWSTACK";
			if (cmd.bNoMultiple) props += " | ACRX_CMD_NOMULTIPLE";
			if (cmd.bNoInternalLock) props += " | ACRX_CMD_NOINTERNALLOCK";
			if (cmd.bUsePickSet) props += " | ACRX_CMD_USEPICKSET";
			if (cmd.bRedraw) props += " | ACRX_CMD_REDRAW";
			if (cmd.bNoPerspective) props += " | ACRX_CMD_NOPERSPECTIVE";
			if (cmd.bNoTilemode) props += " | ACRX_CMD_NOTILEMODE";
			if (cmd.bNoPaperSpace) props += " | ACRX_CMD_NOPAPERSPACE";
			if (cmd.bPlotOnly) props += " | ACRX_CMD_PLOTONLY";
			if (cmd.bNoOem) props += " | ACRX_CMD_NOOEM";
			if (cmd.bInterruptible) props += " | ACRX_CMD_INTERRUPTIBLE";
			if (cmd.bNoHistory) props += " | ACRX_CMD_NOHISTORY";
			if (props.Length > 0)
				props = props.Substring(3);
			newItem.SubItems.Add(props);
			// The grey background is the row's only deletion marker on screen; SaveDataFromControl
			// turns it back into the Deleted flag.
			if ((cmd.cmdState & ArxCmdData.CommandState.Deleted) == ArxCmdData.CommandState.Deleted)
				newItem.BackColor = Color.FromArgb(224,224,224);
			return newItem;
		}

		/// <summary>
		/// Adds an ADS row with the type string as item text, then the name and invoke columns,
		/// greyed when the symbol already has the Deleted flag.
		/// </summary>
		public ListViewItem AddAdsSymbol(ArxAdsData ads) {
			ListViewItem newItem = AdsSymbolList.Items.Add(ads.bCommandType ? adsTypeDef.colValues[1] : adsTypeDef.colValues[0]);
			newItem.Tag = ads;
			newItem.UseItemStyleForSubItems = true;
			newItem.SubItems.Add(ads.symbolName);
			newItem.SubItems.Add(ads.bRegFuncCmd ? adsRegfuncDef.colValues[1] : adsRegfuncDef.colValues[0]);
			if ((ads.cmdState & ArxAdsData.CommandState.Deleted) == ArxAdsData.CommandState.Deleted)
				newItem.BackColor = Color.FromArgb(224,224,224);
			return newItem;
		}

		/// <summary>
		/// Creates a command in the selected project, in a group whose name joins the text between
		/// the first two double quotes of the project's szRDS code element with the safe project
		/// name.
		/// </summary>
		private void CommandList_NewArxCommand(object sender, EventArgs e) {
			ArxCmdDefs cmdDefs = FindSelectedProjectDefs();
			if (cmdDefs == null) return;
			// try to find the first element for the group
			EnvDTE.CodeElement elemInit = cmdDefs.project.CodeModel.CodeElements.Item("szRDS");
			EnvDTE.EditPoint editPoint = elemInit.StartPoint.CreateEditPoint();
			string groupName = editPoint.GetText(elemInit.EndPoint);
			// For element text x = "ABC" the first Substring leaves ABC" and the second cuts at
			// the closing quote, giving ABC; with project MyProj the group becomes ABCMyProj.
			groupName = groupName.Substring(groupName.IndexOf("\"")+1).Trim();
			groupName = groupName.Substring(0, groupName.IndexOf("\"")).Trim();
			// create the name of the command for the project
			string projName = CreateSafeName(cmdDefs.project.Name);
			ArxCmdGroup newGroup = cmdDefs.FindGroup(groupName+projName);
			// The group is created and registered on first use, so later new commands for this
			// project land in the same group.
			if (newGroup == null) {
				newGroup = new ArxCmdGroup(cmdDefs);
				newGroup.name = groupName+projName;
				cmdDefs.arxCommandGroups.Add(newGroup);
			}
			int index = 1;
			string newCommand;
			// Probes MyCommand1, MyCommand2 and so on, stopping at the first N whose
			// underscore-prefixed name the group does not yet hold.
			while (true) {
				newCommand = "MyCommand"+index;
				if (newGroup.FindCommand("_"+newCommand) == null)
					break;
				index++;
			}
			// The command enters the data model at once, flagged New; its row is then scrolled
			// into view and made the only selection.
			ArxCmdData cmd = newGroup.AddCommand("_"+newCommand, newCommand);
			cmd.cmdState = ArxCmdData.CommandState.New;
			ListViewItem item = AddArxCommand(cmd);
			CommandList.EnsureVisible(item.Index);
			CommandList.SelectedItems.Clear();
			item.Selected = true;
		}

		/// <summary>
		/// Copies the first selected command into the same group, flagged New, with a numeric
		/// suffix appended to both names.
		/// </summary>
		private void CommandList_DuplicateArxCommand(object sender, EventArgs e) {
			ArxCmdDefs cmdDefs = FindSelectedProjectDefs();
			if (cmdDefs == null) return;
			if (CommandList.SelectedItems.Count == 0) return;
			ListViewItem itemSel = CommandList.SelectedItems[0];
			ArxCmdData cmdOld = (ArxCmdData)itemSel.Tag;
			ArxCmdData cmdNew = new ArxCmdData(ref cmdOld);
			cmdNew.cmdState = ArxCmdData.CommandState.New;
			// Suffixes start at 0 and are tested only on the international name: _MyCommand1
			// becomes _MyCommand10, or _MyCommand11 if that exists, and the localized name gets
			// the same suffix.
			int index = 0;
			while (true) {
				if (cmdOld.group.FindCommand(cmdOld.internationalName+index) == null) {
					cmdNew.internationalName = cmdOld.internationalName+index;
					cmdNew.localizedName = cmdOld.localizedName+index;
					break;
				}
				index++;
			}
			cmdOld.group.commands.Add(cmdNew);
			ListViewItem item = AddArxCommand(cmdNew);
			CommandList.EnsureVisible(item.Index);
			CommandList.SelectedItems.Clear();
			item.Selected = true;
		}

		/// <summary>
		/// Toggles each selected row between grey (marked for deletion) and white; nothing is
		/// removed, and the Deleted flag is set only later by SaveDataFromControl.
		/// </summary>
		private void CommandList_DelArxCommand(object sender, EventArgs e) {
			foreach (ListViewItem it in CommandList.SelectedItems) {
				if (it.BackColor != Color.FromArgb(224,224,224)) {
					it.BackColor = Color.FromArgb(224,224,224);
				}
				else {
					it.BackColor = Color.White;
				}
			}
		}

		/// <summary>
		/// Relabels the delete item before the menu shows: Undelete when every selected row is
		/// grey, Delete/Undelete for a mix, and Delete when none is grey or nothing is selected.
		/// </summary>
		private void CommandListContextMenu_Popup(object sender, EventArgs e) {
			bool noSel = false;
			bool someSel = false;
			foreach(ListViewItem it in CommandList.SelectedItems) {
				if (it.BackColor == Color.FromArgb(224,224,224)) {
					someSel = true;
				}
				else {
					noSel = true;
				}
			}
			if (someSel && noSel)
				mnuItemDel.Text = "&Delete/Undelete";
			else if (someSel)
				mnuItemDel.Text = "&Undelete";
			else {
				mnuItemDel.Text = "&Delete";
			}
		}
		
		/// <summary>
		/// Adds the first of mysymbol1, mysymbol2 and so on that FindAdsSymbol does not find to the
		/// selected project, flagged New and selected in the list.
		/// </summary>
		private void AdsSymbolList_NewAdsSymbol(object sender, EventArgs e) {
			ArxCmdDefs cmdDefs = FindSelectedProjectDefs();
			if (cmdDefs == null) return;
			int index = 1;
			string newAdsSymbol;
			while (true) {
				newAdsSymbol = "mysymbol"+index;
				if (cmdDefs.FindAdsSymbol(newAdsSymbol) == null)
					break;
				index++;
			}
			ArxAdsData ads = new ArxAdsData(cmdDefs);
			ads.symbolName = newAdsSymbol;
			ads.cmdState = ArxAdsData.CommandState.New;
			cmdDefs.adsSymbols.Add(ads);
			ListViewItem newItem = AddAdsSymbol(ads);
			AdsSymbolList.EnsureVisible(newItem.Index);
			AdsSymbolList.SelectedItems.Clear();
			newItem.Selected = true;
		}

		/// <summary>
		/// Copies the first selected symbol, flagged New, naming it with the first free numeric
		/// suffix from 0, so mysymbol1 becomes mysymbol10 when that name is free.
		/// </summary>
		private void AdsSymbolList_DuplicateAdsSymbol(object sender, EventArgs e) {
			ArxCmdDefs cmdDefs = FindSelectedProjectDefs();
			if (cmdDefs == null) return;
			if (AdsSymbolList.SelectedItems.Count == 0) return;
			ListViewItem itemSel = AdsSymbolList.SelectedItems[0];
			ArxAdsData adsOld = (ArxAdsData)itemSel.Tag;
			ArxAdsData adsNew = new ArxAdsData(ref adsOld);
			adsNew.cmdState = ArxAdsData.CommandState.New;
			int index = 0;
			while (true) {
				if (cmdDefs.FindAdsSymbol(adsOld.symbolName+index) == null) {
					adsNew.symbolName = adsOld.symbolName+index;
					break;
				}
				index++;
			}
			// Unlike command duplication, the copy goes into the selected project's symbol list
			// rather than into a group.
			cmdDefs.adsSymbols.Add(adsNew);
			ListViewItem item = AddAdsSymbol(adsNew);
			AdsSymbolList.EnsureVisible(item.Index);
			AdsSymbolList.SelectedItems.Clear();
			item.Selected = true;
		}

		/// <summary>
		/// Same grey/white toggle as for commands, applied to the ADS rows.
		/// </summary>
		private void AdsSymbolList_DelAdsSymbol(object sender, EventArgs e) {
			foreach (ListViewItem it in AdsSymbolList.SelectedItems) {
				if (it.BackColor != Color.FromArgb(224,224,224)) {
					it.BackColor = Color.FromArgb(224,224,224);
				}
				else {
					it.BackColor = Color.White;
				}
			}
		}

		/// <summary>
		/// Same labelling rule as CommandListContextMenu_Popup, for the ADS delete item.
		/// </summary>
		private void AdsSymbolListContextMenu_Popup(object sender, EventArgs e) {
			bool noSel = false;
			bool someSel = false;
			foreach(ListViewItem it in AdsSymbolList.SelectedItems) {
				if (it.BackColor == Color.FromArgb(224,224,224)) {
					someSel = true;
				}
				else {
					noSel = true;
				}
			}
			if (someSel && noSel)
				mnuAdsItemDel.Text = "&Delete/Undelete";
			else if (someSel)
				mnuAdsItemDel.Text = "&Undelete";
			else {
				mnuAdsItemDel.Text = "&Delete";
			}
		}
	
		/// <summary>
		/// Writes the texts and colours of every row in both lists back to their Tag objects,
		/// comparing field by field and OR-ing in a state flag only when a value differs, so
		/// unchanged entries keep their state. Must run before the lists are cleared or the dialog
		/// closes, since until then the rows are the only place edits are kept.
		/// </summary>
		protected void SaveDataFromControl() {
			foreach (ListViewItem itCmd in CommandList.Items) {
				ArxCmdData cmd = (ArxCmdData)itCmd.Tag;
				// check for group update
				if (cmd.group.name != itCmd.Text) {
					// disconnect command from group
					ArxCmdDefs cmdDefs = cmd.group.cmdDefs;
					// A changed group text moves the command: it leaves its old group, joins the
					// group with the new name (created in the same ArxCmdDefs when missing), and
					// is flagged Remapped.
					cmd.group.commands.Remove(cmd);
					// store in new group
					ArxCmdGroup newGroup = cmdDefs.FindGroup(itCmd.Text);
					if (newGroup == null) {
						newGroup = new ArxCmdGroup(cmdDefs);
						newGroup.name = itCmd.Text;
						cmdDefs.arxCommandGroups.Add(newGroup);
					}
					// reconnect command to new group
					newGroup.commands.Add(cmd);
					cmd.group = newGroup;
					// set remapping flag
					cmd.cmdState |= ArxCmdData.CommandState.Remapped;
				}
				// check for internal name update
				if (cmd.internationalName != itCmd.SubItems[1].Text) {
					// store value
					cmd.internationalName = itCmd.SubItems[1].Text;
					// set the renaming flag
					cmd.cmdState |= ArxCmdData.CommandState.Renamed;
				}
				// check for command name update
				if (cmd.localizedName != itCmd.SubItems[2].Text) {
					// store value
					cmd.localizedName = itCmd.SubItems[2].Text;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// check for context name update
				bool bTest = (itCmd.SubItems[3].Text == contextDef.colValues[1]);
				// Context, mode and locking are parsed by comparing with the same column strings
				// AddArxCommand wrote.
				if (cmd.bApplicationContext != bTest) {
					// store value
					cmd.bApplicationContext = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// check for running mode update
				bTest = (itCmd.SubItems[4].Text == runningModeDef.colValues[0]);
				if (cmd.bTransparent != bTest) {
					// store value
					cmd.bTransparent = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// check for locking mode update
				string strTest = itCmd.SubItems[5].Text;
				// parse locking mode modification
				int index = 0;
				// Finds the position of the shown text among the locking strings; Exclusive Write
				// gives 2, which is cast back to LockingModeEnum.
				foreach (string item in lockingModeDef.colValues) {
					if (strTest == item) break;
					index++;
				}
				if ((int)cmd.lockMode != index) {
					// store value
					cmd.lockMode = (ArxCmdData.LockingModeEnum)index;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// parse other properties modification
				strTest = itCmd.SubItems[6].Text;
				// disabled at load time
				bTest = (strTest.IndexOf("ACRX_CMD_UNDEFINED") != -1);
				// Each flag is true when its token appears anywhere in the properties text, so
				// separators and order there do not matter.
				if (cmd.bUndefined != bTest) {
					// store value
					cmd.bUndefined = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// no new stack
				bTest = (strTest.IndexOf("ACRX_CMD_NONEWSTACK") != -1);
				if (cmd.bNoNewStack != bTest) {
					// store value
					cmd.bNoNewStack = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// no multiple
				bTest = (strTest.IndexOf("ACRX_CMD_NOMULTIPLE") != -1);
				if (cmd.bNoMultiple != bTest) {
					// store value
					cmd.bNoMultiple = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// no internal lock
				bTest = (strTest.IndexOf("ACRX_CMD_NOINTERNALLOCK") != -1);
				if (cmd.bNoInternalLock != bTest) {
					// store value
					cmd.bNoInternalLock = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// use pickset
				bTest = (strTest.IndexOf("ACRX_CMD_USEPICKSET") != -1);
				if (cmd.bUsePickSet != bTest) {
					// store value
					cmd.bUsePickSet = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// redraw at end
				bTest = (strTest.IndexOf("ACRX_CMD_REDRAW") != -1);
				if (cmd.bRedraw != bTest) {
					// store value
					cmd.bRedraw = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// no perspective
				bTest = (strTest.IndexOf("ACRX_CMD_NOPERSPECTIVE") != -1);
				if (cmd.bNoPerspective != bTest) {
					// store value
					cmd.bNoPerspective = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// no tile mode
				bTest = (strTest.IndexOf("ACRX_CMD_NOTILEMODE") != -1);
				if (cmd.bNoTilemode != bTest) {
					// store value
					cmd.bNoTilemode = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// no paper space
				bTest = (strTest.IndexOf("ACRX_CMD_NOPAPERSPACE") != -1);
				if (cmd.bNoPaperSpace != bTest) {
					// store value
					cmd.bNoPaperSpace = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// plot only
				bTest = (strTest.IndexOf("ACRX_CMD_PLOTONLY") != -1);
				if (cmd.bPlotOnly != bTest) {
					// store value
					cmd.bPlotOnly = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// no oem
				bTest = (strTest.IndexOf("ACRX_CMD_NOOEM") != -1);
				if (cmd.bNoOem != bTest) {
					// store value
					cmd.bNoOem = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// interruptible
				bTest = (strTest.IndexOf("ACRX_CMD_INTERRUPTIBLE") != -1);
				if (cmd.bInterruptible != bTest) {
					// store value
					cmd.bInterruptible = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// no history
				bTest = (strTest.IndexOf("ACRX_CMD_NOHISTORY") != -1);
				if (cmd.bNoHistory != bTest) {
					// store value
					cmd.bNoHistory = bTest;
					// set the modified flag
					cmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				// set the deletion flag
				if (itCmd.BackColor == Color.FromArgb(224,224,224)) {
					// The grey colour becomes the Deleted flag and a white row clears it, so an
					// undelete done in the dialog is kept.
					cmd.cmdState |= ArxCmdData.CommandState.Deleted;
				}
				else {
					cmd.cmdState &= ~ArxCmdData.CommandState.Deleted;
				}
			}
			// ADS rows follow the same pattern: a changed name sets Renamed, a changed type or
			// invoke value sets Modified.
			foreach (ListViewItem itAds in AdsSymbolList.Items) {
				ArxAdsData ads = (ArxAdsData)itAds.Tag;
				// check for type update
				bool bTest = (itAds.SubItems[0].Text == adsTypeDef.colValues[1]);
				if (ads.bCommandType != bTest) {
					// store value
					ads.bCommandType = bTest;
					// set the modified flag
					ads.cmdState |= ArxAdsData.CommandState.Modified;
				}
				// check for symbol name update
				if (ads.symbolName != itAds.SubItems[1].Text) {
					// store value
					ads.symbolName = itAds.SubItems[1].Text;
					// set the renaming flag
					ads.cmdState |= ArxAdsData.CommandState.Renamed;
				}
				// check for regfunc update
				bTest = (itAds.SubItems[2].Text == adsRegfuncDef.colValues[1]);
				if (ads.bRegFuncCmd != bTest) {
					// store value
					ads.bRegFuncCmd = bTest;
					// set the modified flag
					ads.cmdState |= ArxAdsData.CommandState.Modified;
				}
				// set the deletion flag
				if (itAds.BackColor == Color.FromArgb(224,224,224)) {
					ads.cmdState |= ArxAdsData.CommandState.Deleted;
				}
				else {
					ads.cmdState &= ~ArxAdsData.CommandState.Deleted;
				}
			}
		}
		#endregion

		#region Private utility funtions for ArxCmdsDlg
		/// <summary>
		/// Returns the first ArxCmdDefs whose projectName equals the text selected in the project
		/// combo box, or null when none matches.
		/// </summary>
		protected ArxCmdDefs FindSelectedProjectDefs() {
			foreach (Object objDefs in projectsDefs) {
				if (objDefs == null) continue;
				ArxCmdDefs defs = (ArxCmdDefs)objDefs;
				if (defs.projectName == (string)projectList.Items[projectList.SelectedIndex])
					return defs;
			}
			return null;
		}
		#endregion

		#region Event handling functions
		/// <summary>
		/// Fills the sorted project combo box and selects its first entry when there is one; with
		/// two or more projects it prefers the active document's project, matched by exact name,
		/// and with fewer it disables the combo box.
		/// </summary>
		private void ArxCmdsDlg_Load(object sender, EventArgs e) {
			// add all the project names
			foreach (Object objDefs in projectsDefs) {
				if (objDefs == null) continue;
				ArxCmdDefs defs = (ArxCmdDefs)objDefs;
				projectList.Items.Add(defs.projectName);
			}
			// show something...
			if (projectList.Items.Count > 0) {
				projectList.SelectedIndex =0;
			}
			// disable the list when the is no line
			if (projectList.Items.Count < 2) {
				projectList.Enabled = false;
			}
			else {
				if (devenv.ActiveDocument != null && devenv.ActiveDocument.ProjectItem != null) {
					int index = projectList.FindStringExact(devenv.ActiveDocument.ProjectItem.ContainingProject.Name);
					if (index != -1)
						projectList.SelectedIndex = index;
				}
			}
			// populate the control
			projectList_SelectionChangeCommitted(this, null);
		}

		/// <summary>
		/// Saves edits from the rows currently shown, which belong to the previously selected
		/// project, then clears both lists and refills them from the newly selected one. On the
		/// first call from Load the lists are empty, so the save does nothing.
		/// </summary>
		private void projectList_SelectionChangeCommitted(object sender, EventArgs e) {
			SaveDataFromControl();
			CommandList.Items.Clear();
			AdsSymbolList.Items.Clear();
			ArxCmdDefs defs = FindSelectedProjectDefs();
			if (defs == null) return;
			foreach (ArxCmdGroup cmdGroup in defs.arxCommandGroups) {
				foreach (ArxCmdData cmd in cmdGroup.commands) {
					AddArxCommand(cmd);
				}
			}
			foreach (ArxAdsData ads in defs.adsSymbols) {
				AddAdsSymbol(ads);
			}
		}

		/// <summary>
		/// Saves all edits, then, if a row is selected, records its command in cmdDblClick and
		/// closes with OK; with no selection the dialog stays open.
		/// </summary>
		private void CommandList_DoubleClick(object sender, EventArgs e) {
			SaveDataFromControl();
			if (CommandList.SelectedItems.Count > 0) {
				ListViewItem item = CommandList.SelectedItems[0];
				cmdDblClick = (ArxCmdData)item.Tag;
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		/// <summary>
		/// Same as the command double-click, recording the symbol in adsDblClick.
		/// </summary>
		private void AdsSymbolList_DoubleClick(object sender, EventArgs e) {
			SaveDataFromControl();
			if (AdsSymbolList.SelectedItems.Count > 0) {
				ListViewItem item = AdsSymbolList.SelectedItems[0];
				adsDblClick = (ArxAdsData)item.Tag;
				DialogResult = DialogResult.OK;
				Close();
			}
		}		

		/// <summary>
		/// Commits list edits to the data objects before closing with OK.
		/// </summary>
		private void OkButtonCtrl_Click(object sender, System.EventArgs e) {
			SaveDataFromControl();
			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Closes without calling SaveDataFromControl, so edits still held only in the rows are not
		/// written back; edits already saved by a project switch, and entries added by New or
		/// Duplicate, stay in the data objects.
		/// </summary>
		private void CancelButtonCtrl_Click(object sender, System.EventArgs e) {
			DialogResult = DialogResult.Cancel;
			Close();
		}

		#endregion
	}
}
