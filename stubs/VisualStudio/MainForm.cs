/*
 * The IDE's stand-in: the main window. A menu of the IDE's own commands (each goes through the
 * Commands table, so BeforeExecute and AfterExecute surround it), a toolbar for each command bar
 * the add-ins make (enabled by QueryStatus, a click runs Exec), the solution's projects and files
 * (a click selects projects, Ctrl+click adds one; a double-click opens a file), editor tabs whose
 * caret and selection are the document's TextSelection (Ctrl+S saves), the tool windows, and the
 * Output window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EnvDTE;

namespace VisualStudio
{
	public class MainForm : Form, IIdeView
	{
		private readonly Dte mDte;
		private readonly MenuStrip mMenu = new MenuStrip();
		private readonly FlowLayoutPanel mBars = new FlowLayoutPanel();
		private readonly TreeView mExplorer = new TreeView();
		private readonly TabControl mDocuments = new TabControl();
		private readonly TabControl mTools = new TabControl();
		private readonly ComboBox mPanes = new ComboBox();
		private readonly TextBox mOutput = new TextBox();
		private readonly Timer mStatusTimer = new Timer();
		private readonly Dictionary<DocumentModel, TextBox> mEditors = new Dictionary<DocumentModel, TextBox>();
		private bool mSyncing;

		public MainForm(Dte oDte)
		{
			mDte = oDte;
			mDte.View = this;
			Text = "Microsoft Development Environment (stand-in)";
			Size = new Size(1260, 840);
			StartPosition = FormStartPosition.Manual;
			Location = new Point(0, 0);

			SplitContainer oMain = new SplitContainer { Dock = DockStyle.Fill };
			SplitContainer oRight = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
			SplitContainer oTop = new SplitContainer { Dock = DockStyle.Fill };
			Load += (s, e) =>
			{
				oMain.SplitterDistance = 220;
				oRight.SplitterDistance = oRight.Height - 200;
				oTop.SplitterDistance = oTop.Width - 300;
			};
			oMain.Panel1.Controls.Add(mExplorer);
			oMain.Panel2.Controls.Add(oRight);
			oRight.Panel1.Controls.Add(oTop);
			oTop.Panel1.Controls.Add(mDocuments);
			oTop.Panel2.Controls.Add(mTools);
			mOutput.Dock = DockStyle.Fill;
			mPanes.Dock = DockStyle.Top;
			oRight.Panel2.Controls.Add(mOutput);
			oRight.Panel2.Controls.Add(mPanes);
			mExplorer.Dock = mDocuments.Dock = mTools.Dock = DockStyle.Fill;
			mOutput.Multiline = mOutput.ReadOnly = true;
			mOutput.ScrollBars = ScrollBars.Both;
			mOutput.Font = new Font(FontFamily.GenericMonospace, 9);
			mPanes.DropDownStyle = ComboBoxStyle.DropDownList;
			mPanes.SelectedIndexChanged += (s, e) => RefreshOutput();
			mBars.Dock = DockStyle.Top;
			mBars.AutoSize = true;
			mExplorer.HideSelection = false;
			mExplorer.NodeMouseClick += Explorer_NodeMouseClick;
			mExplorer.NodeMouseDoubleClick += Explorer_NodeMouseDoubleClick;

			Controls.Add(oMain);
			Controls.Add(mBars);
			Controls.Add(mMenu);
			MainMenuStrip = mMenu;

			AddBuiltInCommands();
			mDte.OutputWindow.Changed += (s, e) => OnUi(RefreshOutput);
			mStatusTimer.Interval = 500;
			mStatusTimer.Tick += (s, e) => RefreshStatus();
			mStatusTimer.Start();
		}

		private void OnUi(Action oAction)
		{
			if (IsHandleCreated && InvokeRequired)
				BeginInvoke(oAction);
			else
				oAction();
		}

		#region Commands
		/// <summary>
		/// The IDE's own commands, with the names and, where known, the ids of its standard
		/// command set, and a menu item for each.
		/// </summary>
		private void AddBuiltInCommands()
		{
			AddMenu("&File", new[] {
				Tuple.Create("Open Solution...", mDte.CommandsModel.AddBuiltIn("File.OpenSolution", 218, a => OpenSolution(a))),
				Tuple.Create("Close Solution", mDte.CommandsModel.AddBuiltIn("File.CloseSolution", 219, a => { mDte.SolutionModel.Close(); RefreshSolution(); })),
				Tuple.Create("Exit", mDte.CommandsModel.AddBuiltIn("File.Exit", 229, a => Close())) });
			AddMenu("&Project", new[] {
				Tuple.Create("Add Existing Item...", mDte.CommandsModel.AddBuiltIn("Project.AddExistingItem", 244, a => AddExistingItem(a))),
				Tuple.Create("Remove Item", mDte.CommandsModel.AddBuiltIn("Project.ExcludeFromProject", 1105, a => RemoveItem())),
				Tuple.Create("Add Class...", mDte.CommandsModel.AddBuiltIn("Project.AddClass", 1106, a => AddClass(a))),
				Tuple.Create("Add Existing Project...", mDte.CommandsModel.AddBuiltIn("File.AddExistingProject", 1107, a => AddExistingProject(a))),
				Tuple.Create("Remove Project", mDte.CommandsModel.AddBuiltIn("Project.RemoveProject", 1108, a => RemoveProject())),
				Tuple.Create("Rename Project...", mDte.CommandsModel.AddBuiltIn("File.Rename", 1109, a => RenameProject(a))) });
			AddMenu("&Build", new[] {
				Tuple.Create("Build Solution", mDte.CommandsModel.AddBuiltIn("Build.BuildSolution", 882, a => mDte.Debugger.BuildSolution())) });
			// Step Into and Step Over do the same as Start in this stub: they resume from break
			// mode or launch the program. In the IDE they run one statement and break again. Break
			// All here only switches to break mode and raises the event, without pausing the
			// debugged process as the IDE does.
			AddMenu("&Debug", new[] {
				Tuple.Create("Start", mDte.CommandsModel.AddBuiltIn("Debug.Start", 295, a => mDte.Debugger.Go())),
				Tuple.Create("Step Into", mDte.CommandsModel.AddBuiltIn("Debug.StepInto", 248, a => mDte.Debugger.Go())),
				Tuple.Create("Step Over", mDte.CommandsModel.AddBuiltIn("Debug.StepOver", 249, a => mDte.Debugger.Go())),
				Tuple.Create("Break All", mDte.CommandsModel.AddBuiltIn("Debug.BreakAll", 1110, a => mDte.Debugger.Break())),
				Tuple.Create("Stop Debugging", mDte.CommandsModel.AddBuiltIn("Debug.StopDebugging", 179, a => mDte.Debugger.Stop())),
				Tuple.Create("Detach All", mDte.CommandsModel.AddBuiltIn("Debug.DetachAll", 262, a => mDte.Debugger.DetachAll())) });
			AddMenu("&Tools", new[] {
				Tuple.Create("Options...", mDte.CommandsModel.AddBuiltIn("Tools.Options", 264, a => ShowOptions())) });
		}

		private void AddMenu(string sTitle, Tuple<string, CommandModel>[] items)
		{
			ToolStripMenuItem oMenu = new ToolStripMenuItem(sTitle);
			foreach (Tuple<string, CommandModel> oItem in items)
			{
				CommandModel oCommand = oItem.Item2;
				oMenu.DropDownItems.Add(oItem.Item1, null, (s, e) => mDte.CommandsModel.Run(oCommand, null));
			}
			mMenu.Items.Add(oMenu);
		}

		/// <summary>
		/// Asks for a file, unless the command brought its name.
		/// </summary>
		private string AskFile(string sGiven, string sFilter)
		{
			if (!string.IsNullOrEmpty(sGiven))
				return sGiven;
			OpenFileDialog oDialog = new OpenFileDialog { Filter = sFilter, InitialDirectory = Environment.CurrentDirectory };
			return oDialog.ShowDialog(this) == DialogResult.OK ? oDialog.FileName : null;
		}

		private string AskText(string sTitle, string sValue)
		{
			Form oDialog = new Form { Text = sTitle, Size = new Size(360, 120), FormBorderStyle = FormBorderStyle.FixedDialog };
			TextBox oText = new TextBox { Text = sValue, Location = new Point(8, 8), Width = 330 };
			Button oOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(180, 40) };
			Button oCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(260, 40) };
			oDialog.Controls.AddRange(new Control[] { oText, oOk, oCancel });
			oDialog.AcceptButton = oOk;
			oDialog.CancelButton = oCancel;
			return oDialog.ShowDialog(this) == DialogResult.OK ? oText.Text : null;
		}

		private void OpenSolution(string sFile)
		{
			sFile = AskFile(sFile, "Solutions (*.sln)|*.sln");
			if (sFile == null)
				return;
			mDte.SolutionModel.Open(sFile);
			RefreshSolution();
		}

		private ProjectModel SelectedProject
		{
			get { return mDte.SelectedProjects.FirstOrDefault(); }
		}

		private void AddExistingItem(string sFile)
		{
			if (SelectedProject == null)
				return;
			sFile = AskFile(sFile, "C++ files (*.cpp;*.h)|*.cpp;*.h|All files|*.*");
			if (sFile != null)
				SelectedProject.ProjectItems.AddFromFile(sFile);
			RefreshSolution();
		}

		private void RemoveItem()
		{
			SourceFile oFile = mExplorer.SelectedNode != null ? mExplorer.SelectedNode.Tag as SourceFile : null;
			if (oFile != null)
				oFile.Item.Remove();
			RefreshSolution();
		}

		/// <summary>
		/// The Add Class wizard: writes Name.h and Name.cpp beside the project, adds them and saves
		/// them. The argument "Name" or "Name : Base" skips the questions.
		/// </summary>
		private void AddClass(string sArgs)
		{
			ProjectModel oProject = SelectedProject;
			if (oProject == null || oProject.Object == null)
				return;
			sArgs = string.IsNullOrEmpty(sArgs) ? AskText("Add Class: Name : Base", "CMyClass : AcDbObject") : sArgs;
			if (sArgs == null)
				return;
			string[] parts = sArgs.Split(':');
			string sName = parts[0].Trim();
			string sBase = parts.Length > 1 ? parts[1].Trim() : "";
			string sFolder = Path.GetDirectoryName(oProject.FilePath);
			File.WriteAllText(Path.Combine(sFolder, sName + ".h"), "#pragma once\n\nclass " + sName + (sBase.Length > 0 ? " : public " + sBase : "") +
				"\n{\npublic:\n\t" + sName + " ();\n\tvirtual ~" + sName + " ();\n} ;\n");
			File.WriteAllText(Path.Combine(sFolder, sName + ".cpp"), "#include \"StdAfx.h\"\n#include \"" + sName + ".h\"\n\n" +
				sName + "::" + sName + " () {\n}\n\n" + sName + "::~" + sName + " () {\n}\n");
			foreach (string sFile in new[] { sName + ".h", sName + ".cpp" })
			{
				ProjectItemModel oItem = oProject.ProjectItems.AddFromFile(Path.Combine(sFolder, sFile));
				mDte.OpenDocument(oItem.SourceFile).Save("");
			}
			RefreshSolution();
		}

		private void AddExistingProject(string sFile)
		{
			sFile = AskFile(sFile, "Projects (*.vcproj;*.csproj)|*.vcproj;*.csproj");
			if (sFile != null)
				mDte.SolutionModel.AddFromFile(sFile, false);
			RefreshSolution();
		}

		private void RemoveProject()
		{
			if (SelectedProject != null)
				mDte.SolutionModel.Remove(SelectedProject);
			RefreshSolution();
		}

		private void RenameProject(string sName)
		{
			if (SelectedProject == null)
				return;
			sName = string.IsNullOrEmpty(sName) ? AskText("Rename Project", SelectedProject.Name) : sName;
			if (sName != null)
				SelectedProject.Name = sName;
			RefreshSolution();
		}
		#endregion

		#region Command bars
		public void CommandBarsChanged()
		{
			OnUi(RefreshBars);
		}

		private void RefreshBars()
		{
			mBars.Controls.Clear();
			// The built-in Tools bar is skipped, so any controls that add-ins place on it appear
			// nowhere in this window, while the IDE lists them in its Tools menu. Every other bar
			// is shown as a plain toolbar in list order, whatever its type. The bar's Position,
			// Left, Top and RowIndex play no part in the layout.
			foreach (CommandBarModel oBar in mDte.CommandBarsModel.Bars.Where(b => !b.BuiltIn && b.Visible))
			{
				ToolStrip oStrip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.None, AutoSize = true };
				oStrip.Items.Add(new ToolStripLabel(oBar.Name + ":"));
				foreach (ButtonModel oButton in oBar.Controls)
				{
					ButtonModel oClicked = oButton;
					// Only the caption and tooltip are shown. A picture set on the button is kept
					// but never drawn, where the IDE shows it on the button.
					ToolStripButton oItem = new ToolStripButton(oButton.Caption) { Tag = oButton, ToolTipText = oButton.TooltipText };
					oItem.Click += (s, e) => mDte.CommandsModel.Run(oClicked.Command, null);
					oStrip.Items.Add(oItem);
				}
				mBars.Controls.Add(oStrip);
			}
			RefreshStatus();
		}

		/// <summary>
		/// Enables each button by its command's QueryStatus and shows its tooltip.
		/// </summary>
		private void RefreshStatus()
		{
			foreach (ToolStrip oStrip in mBars.Controls.OfType<ToolStrip>())
				foreach (ToolStripButton oItem in oStrip.Items.OfType<ToolStripButton>())
				{
					ButtonModel oButton = (ButtonModel)oItem.Tag;
					bool bEnabled;
					try
					{
						bEnabled = oButton.Command.Status.HasFlag(vsCommandStatus.vsCommandStatusEnabled);
					}
					catch
					{
						bEnabled = false;
					}
					if (oItem.Enabled != bEnabled)
						oItem.Enabled = bEnabled;
					if (oItem.ToolTipText != oButton.TooltipText)
						oItem.ToolTipText = oButton.TooltipText;
				}
		}
		#endregion

		#region Solution explorer
		public void SolutionChanged()
		{
			OnUi(RefreshSolution);
		}

		public void RefreshSolution()
		{
			mExplorer.BeginUpdate();
			mExplorer.Nodes.Clear();
			if (mDte.SolutionModel.IsOpen)
			{
				TreeNode oRoot = mExplorer.Nodes.Add("Solution '" + Path.GetFileNameWithoutExtension(mDte.SolutionModel.FilePath) + "'");
				foreach (ProjectModel oProject in mDte.SolutionModel.ProjectList)
				{
					TreeNode oNode = oRoot.Nodes.Add(oProject.Name + (oProject.Name == mDte.SolutionModel.StartupProject ? " (startup)" : ""));
					oNode.Tag = oProject;
					if (mDte.SelectedProjects.Contains(oProject))
						oNode.NodeFont = new Font(mExplorer.Font, FontStyle.Bold);
					foreach (SourceFile oFile in oProject.Files)
						oNode.Nodes.Add(new TreeNode(Path.GetFileName(oFile.Buffer.FilePath)) { Tag = oFile });
				}
				mExplorer.ExpandAll();
			}
			mExplorer.EndUpdate();
		}

		/// <summary>
		/// A click selects the project (a file's project); Ctrl+click adds it to the selection.
		/// </summary>
		private void Explorer_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			ProjectModel oProject = e.Node.Tag as ProjectModel ?? (e.Node.Tag is SourceFile ? ((SourceFile)e.Node.Tag).Project : null);
			if (oProject == null)
				return;
			List<ProjectModel> selected = (ModifierKeys & Keys.Control) != 0 ? mDte.SelectedProjects.ToList() : new List<ProjectModel>();
			if (selected.Contains(oProject))
				selected.Remove(oProject);
			else
				selected.Add(oProject);
			mDte.SelectProjects(selected);
			foreach (TreeNode oNode in mExplorer.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()))
				oNode.NodeFont = selected.Contains(oNode.Tag) ? new Font(mExplorer.Font, FontStyle.Bold) : mExplorer.Font;
		}

		private void Explorer_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			SourceFile oFile = e.Node.Tag as SourceFile;
			if (oFile != null)
				mDte.OpenDocument(oFile);
		}
		#endregion

		#region Editors
		public void ShowDocument(DocumentModel oDocument)
		{
			OnUi(() =>
			{
				TextBox oEditor;
				if (!mEditors.TryGetValue(oDocument, out oEditor))
				{
					oEditor = new TextBox { Multiline = true, WordWrap = false, ScrollBars = ScrollBars.Both, AcceptsTab = true, Dock = DockStyle.Fill,
						Font = new Font(FontFamily.GenericMonospace, 9), HideSelection = false };
					TabPage oPage = new TabPage(oDocument.Name) { Tag = oDocument };
					oPage.Controls.Add(oEditor);
					mDocuments.TabPages.Add(oPage);
					mEditors[oDocument] = oEditor;
					oEditor.TextChanged += (s, e) =>
					{
						if (mSyncing)
							return;
						mSyncing = true;
						oDocument.Buffer.SetText(oEditor.Text);
						oDocument.SelectionModel.Anchor = oDocument.SelectionModel.Active = oEditor.SelectionStart;
						mSyncing = false;
					};
					oEditor.KeyDown += (s, e) =>
					{
						if (e.Control && e.KeyCode == Keys.S)
							oDocument.Save("");
					};
					oDocument.Buffer.Changed += (s, e) =>
					{
						if (!mSyncing)
							OnUi(() => ShowDocument(oDocument));
					};
				}
				mSyncing = true;
				if (oEditor.Text != oDocument.Buffer.Text)
					oEditor.Text = oDocument.Buffer.Text;
				int iStart = Math.Min(oDocument.SelectionModel.Anchor, oDocument.SelectionModel.Active);
				oEditor.Select(iStart, Math.Abs(oDocument.SelectionModel.Active - oDocument.SelectionModel.Anchor));
				oEditor.ScrollToCaret();
				mSyncing = false;
				mDocuments.SelectedTab = (TabPage)oEditor.Parent;
			});
		}

		public void CloseDocument(DocumentModel oDocument)
		{
			OnUi(() =>
			{
				TextBox oEditor;
				if (mEditors.TryGetValue(oDocument, out oEditor))
				{
					mDocuments.TabPages.Remove((TabPage)oEditor.Parent);
					mEditors.Remove(oDocument);
				}
			});
		}

		/// <summary>
		/// Takes the caret and selection of the editor shown into its document.
		/// </summary>
		public void SyncSelection()
		{
			OnUi(() =>
			{
				TabPage oPage = mDocuments.SelectedTab;
				if (oPage == null)
					return;
				DocumentModel oDocument = (DocumentModel)oPage.Tag;
				TextBox oEditor = mEditors[oDocument];
				oDocument.SelectionModel.Anchor = oEditor.SelectionStart;
				oDocument.SelectionModel.Active = oEditor.SelectionStart + oEditor.SelectionLength;
				mDte.ActiveDocument = oDocument;
			});
		}
		#endregion

		#region Tool windows, Output, Options
		public void ShowToolWindow(WindowModel oWindow)
		{
			OnUi(() =>
			{
				TabPage oPage = mTools.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Tag == oWindow);
				if (oPage == null)
				{
					oPage = new TabPage(oWindow.Caption) { Tag = oWindow };
					Control oControl = (Control)oWindow.Object;
					oControl.Dock = DockStyle.Fill;
					oPage.Controls.Add(oControl);
					mTools.TabPages.Add(oPage);
				}
				mTools.SelectedTab = oPage;
			});
		}

		public void ShowOutput()
		{
			OnUi(RefreshOutput);
		}

		private void RefreshOutput()
		{
			OutputWindowModel oOutput = mDte.OutputWindow;
			string[] names = oOutput.Panes.Select(p => p.Name).ToArray();
			if (!mPanes.Items.Cast<string>().SequenceEqual(names))
			{
				mPanes.Items.Clear();
				mPanes.Items.AddRange(names);
			}
			if (oOutput.ActivePane != null && (string)mPanes.SelectedItem != oOutput.ActivePane.Name)
				mPanes.SelectedItem = oOutput.ActivePane.Name;
			PaneModel oPane = oOutput.Panes.FirstOrDefault(p => p.Name == (string)mPanes.SelectedItem);
			mOutput.Text = oPane != null ? oPane.Text.Replace("\n", Environment.NewLine) : "";
			mOutput.SelectionStart = mOutput.Text.Length;
			mOutput.ScrollToCaret();
		}

		/// <summary>
		/// Tools.Options: a page for each option page of the loaded add-ins, with OK and Cancel.
		/// </summary>
		public void ShowOptions()
		{
			Form oDialog = new Form { Text = "Options", Size = new Size(520, 440) };
			TabControl oTabs = new TabControl { Dock = DockStyle.Fill };
			FlowLayoutPanel oButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
			Button oCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			Button oOk = new Button { Text = "OK", DialogResult = DialogResult.OK };
			oButtons.Controls.AddRange(new Control[] { oCancel, oOk });
			oDialog.Controls.Add(oTabs);
			oDialog.Controls.Add(oButtons);

			List<IDTToolsOptionsPage> pages = new List<IDTToolsOptionsPage>();
			// Option pages are found by scanning each add-in's assembly for every non-abstract
			// type that implements IDTToolsOptionsPage. Each page gets one tab named after its
			// add-in, and the IDE's own pages are absent. The IDE instead builds its Options tree
			// from the categories that the add-ins register, next to its own pages.
			foreach (AddInModel oAddIn in mDte.AddIns)
				foreach (Type oType in oAddIn.Assembly.GetTypes().Where(t => typeof(IDTToolsOptionsPage).IsAssignableFrom(t) && !t.IsAbstract))
				{
					IDTToolsOptionsPage oPage = (IDTToolsOptionsPage)Activator.CreateInstance(oType);
					oPage.OnAfterCreated(mDte.As<DTE>());
					TabPage oTab = new TabPage(oAddIn.Name);
					Control oControl = (Control)oPage;
					oControl.Dock = DockStyle.Fill;
					oTab.Controls.Add(oControl);
					oTabs.TabPages.Add(oTab);
					pages.Add(oPage);
				}

			if (oDialog.ShowDialog(this) == DialogResult.OK)
				pages.ForEach(p => p.OnOK());
			else
				pages.ForEach(p => p.OnCancel());
		}
		#endregion
	}
}
