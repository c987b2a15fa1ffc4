/*
 * The IDE's stand-in: windows (tool windows made from a ProgId, document windows, the Output
 * window and its panes), open documents with their selection, item operations, the event objects
 * the add-ins hook, and the debugger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;

namespace VisualStudio
{
	public class WindowModel : Model
	{
		public readonly Dte Dte;
		public string Caption { get; set; }
		public string ObjectKind { get; private set; }
		public object Object { get; set; }
		public readonly DocumentModel DocumentModel;
		private bool mVisible;

		public WindowModel(Dte oDte, string sCaption, string sKind, object oObject, DocumentModel oDocument)
		{
			Dte = oDte;
			Caption = sCaption;
			ObjectKind = sKind;
			Object = oObject;
			DocumentModel = oDocument;
		}

		public override Type ComType { get { return typeof(Window); } }
		public string Kind { get { return DocumentModel != null ? "Document" : "Tool"; } }
		public DocumentModel Document { get { return DocumentModel; } }
		public Dte DTE { get { return Dte; } }

		/// <summary>
		/// A window handle that no managed control has, as the IDE's main window.
		/// </summary>
		public IntPtr HWnd { get { return new IntPtr(0x7FFF0000); } }

		/// <summary>
		/// Setting Visible to false only clears the flag in this stub, which tells no view; in the
		/// IDE, setting Window.Visible to false hides the window.
		/// </summary>
		public bool Visible
		{
			get { return mVisible; }
			set
			{
				mVisible = value;
				if (value)
					Activate();
			}
		}

		public void Activate()
		{
			mVisible = true;
			if (DocumentModel != null)
				DocumentModel.Activate();
			else if (ObjectKind == EnvDTE.Constants.vsWindowKindOutput)
			{
				if (Dte.View != null)
					Dte.View.ShowOutput();
			}
			else if (Dte.View != null)
				Dte.View.ShowToolWindow(this);
		}

		public void SetFocus() { Activate(); }
		/// <summary>
		/// The picture is ignored in this stub, unlike the IDE, where Window.SetTabPicture sets the
		/// icon on the window's tab.
		/// </summary>
		public void SetTabPicture(object oPicture) { }
		/// <summary>
		/// In this stub, closing a tool window does nothing and a document closes without heeding
		/// eSave; in the IDE, Window.Close closes any window and saves or discards changes as that
		/// argument says.
		/// </summary>
		public void Close(vsSaveChanges eSave) { if (DocumentModel != null) DocumentModel.Close(eSave); }
	}

	public class WindowsModel : Model
	{
		private readonly Dte mDte;
		public readonly WindowModel Main;
		public readonly WindowModel Output;
		public readonly List<WindowModel> ToolWindows = new List<WindowModel>();

		public WindowsModel(Dte oDte)
		{
			mDte = oDte;
			Main = new WindowModel(oDte, "Microsoft Development Environment", "", null, null);
			Output = new WindowModel(oDte, "Output", EnvDTE.Constants.vsWindowKindOutput, oDte.OutputWindow, null);
		}

		public override Type ComType { get { return typeof(Windows); } }

		private IEnumerable<WindowModel> All
		{
			get { return new[] { Output }.Concat(ToolWindows).Concat(mDte.Documents.Select(d => d.Window)); }
		}

		public int Count { get { return All.Count(); } }
		public IEnumerator GetEnumerator() { return All.ToList().GetEnumerator(); }

		/// <summary>
		/// A window by kind guid or caption, or the document window of a project item.
		/// </summary>
		public WindowModel Item(object index)
		{
			ProjectItemModel oItem = index as ProjectItemModel;
			WindowModel oWindow = oItem != null ? mDte.OpenDocument(oItem.SourceFile).Window
				: All.FirstOrDefault(w => string.Equals(w.ObjectKind, index as string, StringComparison.OrdinalIgnoreCase) || w.Caption == index as string);
			if (oWindow == null)
				throw new ArgumentException("No window " + index);
			return oWindow;
		}

		/// <summary>
		/// Makes the control whose class carries that ProgId in the add-in's assembly.
		/// </summary>
		public WindowModel CreateToolWindow(object oAddIn, string sProgId, string sCaption, string sGuidPosition, ref object oDocObj)
		{
			Type oType = ((AddInModel)oAddIn).Assembly.GetTypes().First(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false)
				.Cast<ProgIdAttribute>().Any(a => a.Value == sProgId));
			oDocObj = Activator.CreateInstance(oType);
			WindowModel oWindow = new WindowModel(mDte, sCaption, sGuidPosition, oDocObj, null);
			ToolWindows.Add(oWindow);
			return oWindow;
		}
	}

	public class OutputWindowModel : Model
	{
		public readonly Dte Dte;
		public readonly List<PaneModel> Panes = new List<PaneModel>();
		public event EventHandler Changed;

		public OutputWindowModel(Dte oDte) { Dte = oDte; }

		public override Type ComType { get { return typeof(OutputWindow); } }
		public PanesModel OutputWindowPanes { get { return new PanesModel(this); } }
		public PaneModel ActivePane { get; set; }

		public PaneModel Pane(string sName)
		{
			PaneModel oPane = Panes.FirstOrDefault(p => p.Name == sName);
			if (oPane == null)
			{
				oPane = new PaneModel(this, sName);
				Panes.Add(oPane);
			}
			return oPane;
		}

		public void Update()
		{
			if (Changed != null)
				Changed(this, EventArgs.Empty);
		}
	}

	public class PanesModel : Model
	{
		private readonly OutputWindowModel mWindow;

		public PanesModel(OutputWindowModel oWindow) { mWindow = oWindow; }

		public override Type ComType { get { return typeof(OutputWindowPanes); } }
		public int Count { get { return mWindow.Panes.Count; } }
		public IEnumerator GetEnumerator() { return mWindow.Panes.ToList().GetEnumerator(); }
		public PaneModel Add(string sName) { return mWindow.Pane(sName); }

		public PaneModel Item(object index)
		{
			PaneModel oPane = index is int ? mWindow.Panes.ElementAtOrDefault((int)index - 1) : mWindow.Panes.FirstOrDefault(p => p.Name == (string)index);
			if (oPane == null)
				throw new ArgumentException("No pane " + index);
			return oPane;
		}
	}

	public class PaneModel : Model
	{
		private readonly OutputWindowModel mWindow;
		public string Name { get; private set; }
		public string Text = "";

		public PaneModel(OutputWindowModel oWindow, string sName)
		{
			mWindow = oWindow;
			Name = sName;
		}

		public override Type ComType { get { return typeof(OutputWindowPane); } }

		public void OutputString(string sText)
		{
			lock (this)
				Text += sText;
			mWindow.ActivePane = mWindow.ActivePane ?? this;
			mWindow.Update();
		}

		public void Activate()
		{
			mWindow.ActivePane = this;
			mWindow.Update();
		}

		public void Clear()
		{
			Text = "";
			mWindow.Update();
		}
	}

	public class DocumentModel : Model
	{
		public readonly Dte Dte;
		public readonly SourceFile File;
		public readonly SelectionModel SelectionModel;
		public readonly WindowModel Window;

		public DocumentModel(Dte oDte, SourceFile oFile)
		{
			Dte = oDte;
			File = oFile;
			SelectionModel = new SelectionModel(this);
			Window = new WindowModel(oDte, Name, EnvDTE.Constants.vsViewKindCode, null, this);
		}

		public override Type ComType { get { return typeof(Document); } }
		public TextBuffer Buffer { get { return File.Buffer; } }
		public string Name { get { return System.IO.Path.GetFileName(Buffer.FilePath); } }
		public string FullName { get { return File.WindowsPath; } }
		public string Path { get { return Dte.ToWindows(System.IO.Path.GetDirectoryName(Buffer.FilePath)) + "\\"; } }
		public string Type { get { return "Text"; } }
		public ProjectItemModel ProjectItem { get { return File.Item; } }
		public object Selection { get { return SelectionModel; } }
		public Dte DTE { get { return Dte; } }

		public void Activate()
		{
			Dte.ActiveDocument = this;
			if (Dte.View != null)
				Dte.View.ShowDocument(this);
		}

		/// <summary>
		/// Selects from anchor to active and shows it in the editor.
		/// </summary>
		public void Select(int iAnchor, int iActive)
		{
			SelectionModel.Anchor = iAnchor;
			SelectionModel.Active = iActive;
			Show();
		}

		public void Show()
		{
			if (Dte.View != null)
				Dte.View.ShowDocument(this);
		}

		/// <summary>
		/// The file is always on disk; saving tells the add-ins.
		/// </summary>
		public vsSaveStatus Save(string sFileName)
		{
			// sFileName is ignored in this stub, which writes the buffer back to its own file; the
			// IDE's Document.Save writes to the given name when one is passed.
			System.IO.File.WriteAllText(Buffer.FilePath, Buffer.Text);
			Dte.Events.DocumentEvents.Fire("DocumentSaved", this);
			return vsSaveStatus.vsSaveSucceeded;
		}

		public void Close(vsSaveChanges eSave)
		{
			Dte.Documents.Remove(this);
			if (Dte.ActiveDocument == this)
				Dte.ActiveDocument = Dte.Documents.LastOrDefault();
			if (Dte.View != null)
				Dte.View.CloseDocument(this);
		}
	}

	public class ItemOperationsModel : Model
	{
		private readonly Dte mDte;

		public ItemOperationsModel(Dte oDte) { mDte = oDte; }

		public override Type ComType { get { return typeof(ItemOperations); } }

		public bool IsFileOpen(string sFile, string sViewKind)
		{
			// The view kind is ignored in this stub, while the IDE asks whether the file is open
			// in that view.
			SourceFile oFile = mDte.FindFile(sFile);
			return oFile != null && mDte.DocumentOf(oFile.Buffer) != null;
		}

		public WindowModel OpenFile(string sFile, string sViewKind)
		{
			// Only a file of the solution can be opened in this stub, and the view kind is
			// ignored; the IDE's ItemOperations.OpenFile opens any file on disk, in the view asked
			// for.
			SourceFile oFile = mDte.FindFile(sFile);
			if (oFile == null)
				throw new FileNotFoundException("Not a file of the solution", sFile);
			return mDte.OpenDocument(oFile).Window;
		}
	}

	/// <summary>
	/// An event object of the IDE; its handlers are kept by Model.
	/// </summary>
	public class EventSourceModel : Model
	{
		private readonly Type mComType;
		public readonly string Guid;
		public readonly int ID;

		public EventSourceModel(Type oComType, string sGuid = null, int id = 0)
		{
			mComType = oComType;
			Guid = sGuid;
			ID = id;
		}

		public override Type ComType { get { return mComType; } }

		/// <summary>
		/// A command events object filters by guid and id; the empty guid takes every command.
		/// </summary>
		public bool Takes(CommandModel oCommand)
		{
			return Guid == null || Guid == "{00000000-0000-0000-0000-000000000000}"
				|| (string.Equals(Guid, oCommand.Guid, StringComparison.OrdinalIgnoreCase) && (ID == 0 || ID == oCommand.ID));
		}
	}

	public class EventsModel : Model
	{
		private readonly Dte mDte;
		public readonly EventSourceModel SelectionEvents = new EventSourceModel(typeof(SelectionEvents));
		public readonly EventSourceModel SolutionEvents = new EventSourceModel(typeof(SolutionEvents));
		public readonly EventSourceModel SolutionItemsEvents = new EventSourceModel(typeof(ProjectItemsEvents));
		public readonly EventSourceModel DocumentEvents = new EventSourceModel(typeof(DocumentEvents));
		public readonly EventSourceModel DebuggerEvents = new EventSourceModel(typeof(DebuggerEvents));
		private readonly List<EventSourceModel> mCommandEvents = new List<EventSourceModel>();

		public EventsModel(Dte oDte) { mDte = oDte; }

		public override Type ComType { get { return typeof(Events); } }
		public EventSourceModel get_SelectionEvents() { return SelectionEvents; }
		public EventSourceModel get_SolutionEvents() { return SolutionEvents; }
		public EventSourceModel get_SolutionItemsEvents() { return SolutionItemsEvents; }
		public EventSourceModel get_DebuggerEvents() { return DebuggerEvents; }
		public EventSourceModel get_DocumentEvents(object oDocument) { return DocumentEvents; }

		public EventSourceModel get_CommandEvents(string sGuid, int id)
		{
			EventSourceModel oEvents = new EventSourceModel(typeof(CommandEvents), sGuid, id);
			lock (mCommandEvents)
				mCommandEvents.Add(oEvents);
			return oEvents;
		}

		private EventSourceModel[] CommandEventsFor(CommandModel oCommand)
		{
			lock (mCommandEvents)
				return mCommandEvents.Where(e => e.Takes(oCommand)).ToArray();
		}

		/// <summary>
		/// Tells every handler that the command is about to run; true when one cancelled it.
		/// </summary>
		public bool FireBeforeExecute(CommandModel oCommand, object oIn, object oOut)
		{
			bool bCancel = false;
			foreach (EventSourceModel oEvents in CommandEventsFor(oCommand))
			{
				object[] args = oEvents.Fire("BeforeExecute", oCommand.Guid, oCommand.ID, oIn, oOut, bCancel);
				bCancel = (bool)args[4];
			}
			return bCancel;
		}

		public void FireAfterExecute(CommandModel oCommand, object oIn, object oOut)
		{
			foreach (EventSourceModel oEvents in CommandEventsFor(oCommand))
				oEvents.Fire("AfterExecute", oCommand.Guid, oCommand.ID, oIn, oOut);
		}
	}
}
