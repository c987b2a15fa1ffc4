/*
 * The IDE's stand-in: the root object handed to the add-ins (DTE) and what hangs from it:
 * commands and command bars, windows, the Output window, events, open documents, item
 * operations and the add-ins themselves. What a user sees of it is drawn by MainForm through
 * IIdeView; without a view (in the tests) the model works alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using EnvDTE;
using Extensibility;
using Office = Microsoft.Office.Core;

namespace VisualStudio
{
	/// <summary>
	/// What the model asks of the main window.
	/// </summary>
	public interface IIdeView
	{
		void ShowDocument(DocumentModel oDocument);
		void CloseDocument(DocumentModel oDocument);
		void ShowToolWindow(WindowModel oWindow);
		void ShowOutput();
		void CommandBarsChanged();
		void SolutionChanged();
		void SyncSelection();
		void ShowOptions();
	}

	public class Dte : Model
	{
		public readonly SolutionModel SolutionModel;
		public readonly CommandsModel CommandsModel;
		public readonly CommandBarsModel CommandBarsModel;
		public EventsModel Events { get; private set; }
		public readonly OutputWindowModel OutputWindow;
		public readonly WindowsModel WindowsModel;
		public ItemOperationsModel ItemOperations { get; private set; }
		public readonly List<DocumentModel> Documents = new List<DocumentModel>();
		public readonly List<ProjectModel> SelectedProjects = new List<ProjectModel>();
		public readonly List<AddInModel> AddIns = new List<AddInModel>();
		public DocumentModel ActiveDocument { get; set; }
		public IIdeView View;

		public Dte()
		{
			Events = new EventsModel(this);
			OutputWindow = new OutputWindowModel(this);
			WindowsModel = new WindowsModel(this);
			SolutionModel = new SolutionModel(this);
			CommandBarsModel = new CommandBarsModel(this);
			CommandsModel = new CommandsModel(this);
			ItemOperations = new ItemOperationsModel(this);
		}

		public override Type ComType { get { return ComProxy.Combine(typeof(DTE), typeof(_DTE)); } }

		/// <summary>
		/// The Windows form of a path, which the add-ins cut at '\'; MONO_IOMAP maps it back.
		/// </summary>
		public static string ToWindows(string sPath)
		{
			return sPath.Replace('/', '\\');
		}

		public static string FromWindows(string sPath)
		{
			return sPath.Replace('\\', '/');
		}

		public SolutionModel Solution { get { return SolutionModel; } }
		public CommandsModel Commands { get { return CommandsModel; } }
		public object CommandBars { get { return CommandBarsModel; } }
		public WindowsModel Windows { get { return WindowsModel; } }
		public WindowModel MainWindow { get { return WindowsModel.Main; } }
		public Dte DTE { get { return this; } }
		public object ActiveSolutionProjects { get { return SelectedProjects.Cast<object>().ToArray(); } }
		public DebuggerModel Debugger { get { return mDebugger ?? (mDebugger = new DebuggerModel(this)); } }
		private DebuggerModel mDebugger;

		/// <summary>
		/// Selects projects in the solution explorer, as a click there does.
		/// </summary>
		public void SelectProjects(IEnumerable<ProjectModel> projects)
		{
			SelectedProjects.Clear();
			SelectedProjects.AddRange(projects);
			Events.SelectionEvents.Fire("OnChange");
		}

		public void ExecuteCommand(string sName, string sArgs)
		{
			CommandsModel.Run(CommandsModel.Named(sName), sArgs);
		}

		/// <summary>
		/// Tells in the Output window which wizard would run, with its context.
		/// </summary>
		public wizardResult LaunchWizard(string sFile, ref object[] context)
		{
			// This stub runs no wizard. It only writes the wizard file and each context entry to
			// the Wizards pane and reports success. The IDE instead executes the wizard that the
			// .vsz file names and returns that wizard's own result.
			OutputWindow.Pane("Wizards").OutputString("Launching wizard " + sFile + "\n" +
				string.Join("", context.Select((c, i) => "  context[" + i + "] = " + Describe(c) + "\n")));
			return wizardResult.wizardResultSuccess;
		}

		private static string Describe(object o)
		{
			CodeElementModel oElement = ComProxy.Unwrap(o) as CodeElementModel;
			if (oElement != null)
				return oElement.Kind + " " + oElement.FullName;
			return ComProxy.Unwrap(o) is CodeModelModel ? "code model of " + ((CodeModelModel)ComProxy.Unwrap(o)).Parent.Name : Convert.ToString(o);
		}

		public DocumentModel DocumentOf(TextBuffer oBuffer)
		{
			return Documents.FirstOrDefault(d => d.Buffer == oBuffer);
		}

		public DocumentModel OpenDocument(SourceFile oFile)
		{
			DocumentModel oDocument = DocumentOf(oFile.Buffer);
			if (oDocument == null)
			{
				oDocument = new DocumentModel(this, oFile);
				Documents.Add(oDocument);
			}
			oDocument.Activate();
			return oDocument;
		}

		public void CloseDocuments()
		{
			foreach (DocumentModel oDocument in Documents.ToList())
				oDocument.Close(vsSaveChanges.vsSaveChangesYes);
		}

		/// <summary>
		/// The IDE keeps the add-ins' named commands and command bars from one start to the next
		/// in this file of the user's application-data folder.
		/// </summary>
		public static string CommandBarsFile
		{
			get
			{
				object oAppData = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders").GetValue("AppData");
				return Path.Combine(FromWindows((string)oAppData), "Microsoft", "VisualStudio", "7.1", "CommandBars.xml");
			}
		}

		public void SaveCommandBars()
		{
			System.Xml.XmlDocument oDoc = new System.Xml.XmlDocument();
			System.Xml.XmlElement oRoot = (System.Xml.XmlElement)oDoc.AppendChild(oDoc.CreateElement("CommandBars"));
			foreach (CommandModel oCommand in CommandsModel.List.Where(c => c.AddInProgID != null))
			{
				System.Xml.XmlElement oElement = (System.Xml.XmlElement)oRoot.AppendChild(oDoc.CreateElement("Command"));
				oElement.SetAttribute("name", oCommand.Name);
				oElement.SetAttribute("guid", oCommand.Guid);
				oElement.SetAttribute("id", oCommand.ID.ToString());
				oElement.SetAttribute("buttonText", oCommand.ButtonText);
				oElement.SetAttribute("tooltip", oCommand.Tooltip);
				oElement.SetAttribute("addIn", oCommand.AddInProgID);
			}
			foreach (CommandBarModel oBar in CommandBarsModel.Bars.Where(b => !b.BuiltIn))
			{
				System.Xml.XmlElement oElement = (System.Xml.XmlElement)oRoot.AppendChild(oDoc.CreateElement("CommandBar"));
				oElement.SetAttribute("name", oBar.Name);
				oElement.SetAttribute("left", oBar.Left.ToString());
				oElement.SetAttribute("top", oBar.Top.ToString());
				oElement.SetAttribute("rowIndex", oBar.RowIndex.ToString());
				foreach (ButtonModel oButton in oBar.Controls)
				{
					System.Xml.XmlElement oControl = (System.Xml.XmlElement)oElement.AppendChild(oDoc.CreateElement("Control"));
					oControl.SetAttribute("command", oButton.Command.Name);
					oControl.SetAttribute("caption", oButton.Caption);
					oControl.SetAttribute("tooltip", oButton.TooltipText);
				}
			}
			Directory.CreateDirectory(Path.GetDirectoryName(CommandBarsFile));
			oDoc.Save(CommandBarsFile);
		}

		public void LoadCommandBars()
		{
			if (!File.Exists(CommandBarsFile))
				return;
			System.Xml.XmlDocument oDoc = new System.Xml.XmlDocument();
			oDoc.Load(CommandBarsFile);
			foreach (System.Xml.XmlElement oElement in oDoc.SelectNodes("/CommandBars/Command"))
				CommandsModel.List.Add(new CommandModel(CommandsModel, oElement.GetAttribute("name"), oElement.GetAttribute("guid"), int.Parse(oElement.GetAttribute("id")),
					oElement.GetAttribute("buttonText"), oElement.GetAttribute("tooltip"), oElement.GetAttribute("addIn")));
			CommandsModel.NextId = CommandsModel.List.Select(c => c.ID + 1).DefaultIfEmpty(1).Max();
			foreach (System.Xml.XmlElement oElement in oDoc.SelectNodes("/CommandBars/CommandBar"))
			{
				CommandBarModel oBar = new CommandBarModel(oElement.GetAttribute("name"));
				oBar.Left = int.Parse(oElement.GetAttribute("left"));
				oBar.Top = int.Parse(oElement.GetAttribute("top"));
				oBar.RowIndex = int.Parse(oElement.GetAttribute("rowIndex"));
				foreach (System.Xml.XmlElement oControl in oElement.SelectNodes("Control"))
				{
					ButtonModel oButton = new ButtonModel(CommandsModel.Named(oControl.GetAttribute("command")));
					oButton.Caption = oControl.GetAttribute("caption");
					oButton.TooltipText = oControl.GetAttribute("tooltip");
					oBar.Controls.Add(oButton);
				}
				CommandBarsModel.Bars.Add(oBar);
			}
			CommandBarsModel.Changed();
		}

		/// <summary>
		/// The project file holding that path, in any project of the solution.
		/// </summary>
		public SourceFile FindFile(string sPath)
		{
			return SolutionModel.ProjectList.Select(p => p.FileOf(sPath)).FirstOrDefault(f => f != null);
		}
	}

	public class AddInModel : Model
	{
		public readonly Dte Dte;
		public readonly string ProgID;
		public readonly Assembly Assembly;
		public readonly string Folder;
		/// <summary>
		/// The add-in's Connect object, which takes its commands' QueryStatus and Exec.
		/// </summary>
		public object Connect;

		public AddInModel(Dte oDte, Assembly oAssembly, string sProgId, string sFolder)
		{
			Dte = oDte;
			Assembly = oAssembly;
			ProgID = sProgId;
			Folder = sFolder;
		}

		public override Type ComType { get { return typeof(AddIn); } }
		public string Name { get { return ProgID.Split('.')[0]; } }
		public Dte DTE { get { return Dte; } }

		/// <summary>
		/// The satellite DLL beside the add-in, in its own folder.
		/// </summary>
		public string SatelliteDllPath { get { return Dte.ToWindows(Path.Combine(Folder, Name + "UI.dll")); } }
	}

	public class CommandModel : Model
	{
		public readonly CommandsModel Commands;
		public string Name { get; private set; }
		public string Guid { get; private set; }
		public int ID { get; private set; }
		public readonly string ButtonText;
		public readonly string Tooltip;
		/// <summary>
		/// The ProgID of the add-in that takes QueryStatus and Exec, null for the IDE's own
		/// commands.
		/// </summary>
		public readonly string AddInProgID;
		/// <summary>
		/// What the IDE does for its own commands.
		/// </summary>
		public Action<string> Action;

		public CommandModel(CommandsModel oCommands, string sName, string sGuid, int id, string sButtonText, string sTooltip, string sAddInProgID)
		{
			Commands = oCommands;
			Name = sName;
			Guid = sGuid;
			ID = id;
			ButtonText = sButtonText;
			Tooltip = sTooltip;
			AddInProgID = sAddInProgID;
		}

		/// <summary>
		/// The loaded add-in of the command, or null.
		/// </summary>
		public AddInModel AddIn
		{
			get { return Commands.Dte.AddIns.FirstOrDefault(a => a.ProgID == AddInProgID && a.Connect != null); }
		}

		public override Type ComType { get { return typeof(Command); } }

		/// <summary>
		/// Asks the add-in through QueryStatus; the IDE's own commands are always enabled.
		/// </summary>
		public vsCommandStatus Status
		{
			get
			{
				// The IDE's own commands count as supported and enabled in every state in this
				// stub. In the IDE they are enabled or disabled by context.
				if (AddInProgID == null)
					return vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
				// A command whose add-in is not loaded reports unsupported here. The IDE instead
				// shows such a command in the state set by the disabled flags that were given to
				// AddNamedCommand.
				if (AddIn == null)
					return vsCommandStatus.vsCommandStatusUnsupported;
				vsCommandStatus eStatus = vsCommandStatus.vsCommandStatusUnsupported;
				object oText = null;
				((IDTCommandTarget)AddIn.Connect).QueryStatus(Name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref eStatus, ref oText);
				return eStatus;
			}
		}

		public ButtonModel AddControl(object oOwner, int iPosition)
		{
			// The position is ignored, so the new button always goes last among the bar's
			// controls. The IDE inserts it at the given position.
			ButtonModel oButton = new ButtonModel(this);
			((CommandBarModel)oOwner).Controls.Add(oButton);
			Commands.Dte.CommandBarsModel.Changed();
			return oButton;
		}

		public void Delete()
		{
			Commands.List.Remove(this);
			foreach (CommandBarModel oBar in Commands.Dte.CommandBarsModel.Bars)
				oBar.Controls.RemoveAll(b => b.Command == this);
			Commands.Dte.CommandBarsModel.Changed();
		}
	}

	public class CommandsModel : Model
	{
		public const string Std97 = "{5EFC7975-14BC-11CF-9B2B-00AA00573819}";
		public readonly Dte Dte;
		public readonly List<CommandModel> List = new List<CommandModel>();
		public int NextId = 1;

		public CommandsModel(Dte oDte) { Dte = oDte; }

		public override Type ComType { get { return typeof(Commands); } }
		public int Count { get { return List.Count; } }
		public IEnumerator GetEnumerator() { return List.ToList().GetEnumerator(); }

		/// <summary>
		/// Adds one of the IDE's own commands with the guid and id of the standard command set.
		/// </summary>
		public CommandModel AddBuiltIn(string sName, int id, Action<string> oAction)
		{
			CommandModel oCommand = new CommandModel(this, sName, Std97, id, sName, sName, null);
			oCommand.Action = oAction;
			List.Add(oCommand);
			return oCommand;
		}

		public CommandModel Named(string sName)
		{
			CommandModel oCommand = List.FirstOrDefault(c => string.Equals(c.Name, sName, StringComparison.OrdinalIgnoreCase));
			if (oCommand == null)
				throw new ArgumentException("No command " + sName);
			return oCommand;
		}

		/// <summary>
		/// A command by full name, or by guid and id; missing ones throw, as in the IDE.
		/// </summary>
		public CommandModel Item(object index, int id)
		{
			if (index is string && !((string)index).StartsWith("{"))
				return Named((string)index);
			CommandModel oCommand = List.FirstOrDefault(c => string.Equals(c.Guid, index as string, StringComparison.OrdinalIgnoreCase) && c.ID == id);
			if (oCommand == null)
				throw new ArgumentException("No command " + index + ":" + id);
			return oCommand;
		}

		public CommandModel AddNamedCommand(object oAddIn, string sName, string sButtonText, string sTooltip, bool bMsoButton, int iBitmap, ref object[] contextUIGUIDs, int iDisabledFlags)
		{
			AddInModel oOwner = (AddInModel)oAddIn;
			// The MSO-button flag, bitmap, context GUIDs and disabled flags are ignored in this
			// stub. No picture, context or default state comes with the command, unlike the IDE,
			// which keeps them for the command's buttons and status.
			CommandModel oCommand = new CommandModel(this, oOwner.ProgID + "." + sName, "{" + oOwner.ProgID.GetHashCode().ToString("X8") + "-0000-0000-0000-000000000000}", NextId++, sButtonText, sTooltip, oOwner.ProgID);
			List.Add(oCommand);
			return oCommand;
		}

		public CommandBarModel AddCommandBar(string sName, vsCommandBarType eType, object oParent, int iPosition)
		{
			// The type, parent and position are ignored, so every new bar is a separate top-level
			// bar. In the IDE a menu type puts the bar as a submenu under the parent at that
			// position.
			CommandBarModel oBar = new CommandBarModel(sName);
			Dte.CommandBarsModel.Bars.Add(oBar);
			Dte.CommandBarsModel.Changed();
			return oBar;
		}

		public void RemoveCommandBar(object oBar)
		{
			Dte.CommandBarsModel.Bars.Remove((CommandBarModel)oBar);
			Dte.CommandBarsModel.Changed();
		}

		public void Raise(string sGuid, int id, ref object oIn, ref object oOut)
		{
			// The out value is never filled in this stub: oOut keeps what the caller passed. The
			// IDE hands back what the command returns.
			Run(Item(sGuid, id), oIn);
		}

		/// <summary>
		/// Runs a command as the IDE does: BeforeExecute, which may cancel it, the command, then
		/// AfterExecute.
		/// </summary>
		public void Run(CommandModel oCommand, object oIn)
		{
			if (Dte.View != null)
				Dte.View.SyncSelection();
			object oOut = null;
			if (Dte.Events.FireBeforeExecute(oCommand, oIn, oOut))
				return;

			if (oCommand.AddInProgID != null)
			{
				if (oCommand.AddIn == null)
					return;
				bool bHandled = false;
				((IDTCommandTarget)oCommand.AddIn.Connect).Exec(oCommand.Name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref oIn, ref oOut, ref bHandled);
			}
			else if (oCommand.Action != null)
				oCommand.Action(oIn as string);

			Dte.Events.FireAfterExecute(oCommand, oIn, oOut);
		}
	}

	public class CommandBarsModel : Model
	{
		public readonly Dte Dte;
		public readonly List<CommandBarModel> Bars = new List<CommandBarModel>();

		public CommandBarsModel(Dte oDte)
		{
			Dte = oDte;
			// The IDE's own menu that add-ins may add to
			Bars.Add(new CommandBarModel("Tools") { BuiltIn = true });
		}

		public override Type ComType { get { return typeof(Office._CommandBars); } }
		public int Count { get { return Bars.Count; } }
		public IEnumerator GetEnumerator() { return Bars.ToList().GetEnumerator(); }

		public CommandBarModel get_Item(object index)
		{
			CommandBarModel oBar = index is int ? Bars.ElementAtOrDefault((int)index - 1) : Bars.FirstOrDefault(b => b.Name == (string)index);
			if (oBar == null)
				throw new ArgumentException("No command bar " + index);
			return oBar;
		}

		public void Changed()
		{
			if (Dte.View != null)
				Dte.View.CommandBarsChanged();
		}
	}

	public class CommandBarModel : Model
	{
		public string Name { get; private set; }
		public Office.MsoBarProtection Protection { get; set; }
		public Office.MsoBarPosition Position { get; set; }
		public int Left { get; set; }
		public int Top { get; set; }
		public int RowIndex { get; set; }
		public bool Visible { get; set; }
		public bool BuiltIn;
		public readonly List<ButtonModel> Controls = new List<ButtonModel>();

		public CommandBarModel(string sName)
		{
			Name = sName;
			Visible = true;
		}

		public override Type ComType { get { return typeof(Office.CommandBar); } }
		public ControlsModel get_Controls() { return new ControlsModel(this); }
	}

	public class ControlsModel : Model
	{
		private readonly CommandBarModel mBar;

		public ControlsModel(CommandBarModel oBar) { mBar = oBar; }

		public override Type ComType { get { return typeof(Office.CommandBarControls); } }
		public int Count { get { return mBar.Controls.Count; } }
		public IEnumerator GetEnumerator() { return mBar.Controls.ToList().GetEnumerator(); }
	}

	public class ButtonModel : Model
	{
		public readonly CommandModel Command;
		private string mTooltip;
		private stdole.IPictureDisp mPicture;

		public ButtonModel(CommandModel oCommand)
		{
			Command = oCommand;
			Caption = oCommand.ButtonText;
			mTooltip = oCommand.Tooltip;
		}

		public override Type ComType { get { return typeof(Office.CommandBarButton); } }
		public string Caption { get; set; }
		public Office.MsoButtonStyle Style { get; set; }
		public string TooltipText { get { return mTooltip; } set { mTooltip = value; Command.Commands.Dte.CommandBarsModel.Changed(); } }
		public stdole.IPictureDisp Picture { get { return mPicture; } set { mPicture = value; } }
	}
}
