/*
 * A Windows Forms control that shows the C++ projects of a Visual Studio solution as a tree, using
 * the EnvDTE and VC code models: projects, then their classes, then base classes and members. A
 * node is first given a single Expandable placeholder child. Expanding it calls a Populate method,
 * which starts a worker thread; that thread uses Invoke to run the matching Exec method on the UI
 * thread, where the children are rebuilt. IDE events either change the tree at once or queue
 * entries on refreshStack, and a background loop handles one entry per second. Member categories
 * and context menus come from two XML files, and LoadClassExplorer must run before anything uses
 * mDte.
 */
using System;
using System.IO;
using System.Drawing;
using System.Threading;
using Thread = System.Threading.Thread;
using System.Reflection;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Microsoft.Win32;
using Microsoft.VisualStudio.VCCodeModel;

using System.Data;
using System.Xml;

using EnvDTE;

namespace ArxAddInWiz7
{
	[GuidAttribute("2A1D25A7-5B8A-4db2-8FCC-7BD4160E18C8"), ProgIdAttribute("QuamelioClassExplorer.ClassExplorerCtrl")]
	public partial class ClassExplorerCtrl : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// These are image indexes into imageList. methodIndex, constructorIndex and
		/// destructorIndex are base values that CreateMemberNode raises according to access,
		/// virtual and static.
		/// </summary>
		public const int                projectIndex = 0;
		public const int                classIndex = 1;
		public const int                baseIndex = 2;
		public const int                methodIndex = 3;
		public const int                constructorIndex = 12;
		public const int                destructorIndex = 15;
		public const int                acrxMacroIndex = 21;
		/// <summary>
		/// Besides being an image index, the value 22 is used in LoadClassExplorer as the pixel
		/// offset that places the tree below the checkbox row.
		/// </summary>
		public const int                errorIndex = 22;
		public const int                methodGroup = 23;
		/// <summary>
		/// This shares the value 0 with projectIndex. It is not used in the code shown here.
		/// </summary>
		public const int                expandableIndex = 0;

		/// <summary>
		/// This is null until LoadClassExplorer assigns it. Every tree operation that goes through
		/// DTE depends on that call having happened first.
		/// </summary>
		private _DTE                    mDte = null;
		/// <summary>
		/// This is the directory of the path given to LoadClassExplorer, with its trailing
		/// backslash. Both XML files are loaded from it.
		/// </summary>
		private string                  mszSatelliteDllPath = null;

		private IContainer              components;

		private System.Windows.Forms.TreeView       classExplorer;
		private System.Windows.Forms.ContextMenu    contextMenu;

		private System.Windows.Forms.ImageList      imageList;
		private System.Windows.Forms.ImageList      buttonImageList;

		private System.Drawing.Font                 boldFont;
		private System.Drawing.Font                 regularFont;

		private System.Windows.Forms.CheckBox categorySwitch;
		private System.Windows.Forms.Button refreshControlButton;

		/// <summary>
		/// This holds the Entry XmlNodes of the menu currently shown, in the same order as the menu
		/// items. That order lets a MenuItem.Index select its entry in ContextMenuHandler.
		/// </summary>
		private ArrayList contextMenuItemData = null;

		/// <summary>
		/// When true, member nodes sit under category nodes inside each class node. When false,
		/// they sit directly under the class node. Almost every walk over the tree branches on this
		/// flag, so the tree must be rebuilt whenever the flag changes.
		/// </summary>
		private bool bCategoryDisplay = false;
		/// <summary>
		/// This holds the class and method_group definitions used to sort members into categories
		/// (see GetClassCategories).
		/// </summary>
		private XmlDocument catXml = null;
		/// <summary>
		/// This holds the context menu definitions that CreateContextMenuFromXml reads.
		/// </summary>
		private XmlDocument mnuXml = null;

		/// <summary>
		/// This is a FIFO list of RefreshThreadInfo entries. IDE event handlers append to it, and
		/// RefreshThreadExec removes index 0 on the UI thread.
		/// </summary>
		private ArrayList refreshStack = null;
		/// <summary>
		/// This loop runs for the whole session. Dispose aborts it if it is still alive.
		/// </summary>
		private Thread refreshThread = null;

		/// <summary>
		/// These delegate types wrap the Exec methods so that worker threads can marshal them onto
		/// the UI thread through Control.Invoke.
		/// </summary>
		public delegate void RunPopulateSolution();
		public delegate void RunPopulateProject(System.Windows.Forms.TreeNode treeNode);
		public delegate void RunPopulateClass(System.Windows.Forms.TreeNode treeNode);
		public delegate void RunPopulateBaseClass(System.Windows.Forms.TreeNode treeNode);
		public delegate void RunRefreshThread();

		// Connect events
		private SolutionEvents                          solutionEvents = null;
		/// <summary>
		/// The event source objects and handler delegates are kept in fields so that the same
		/// instances can be detached again by ReConnectIDEEvents and DisconnectIDEEvents.
		/// </summary>
		private ProjectItemsEvents                      solutionItemsEvents = null;
		private DocumentEvents                          documentEvents = null;
		private CommandEvents                           commandEvents = null;
		private _dispSolutionEvents_AfterClosingEventHandler    evtHdlr1 = null;
		private _dispSolutionEvents_OpenedEventHandler          evtHdlr2 = null;
		private _dispSolutionEvents_ProjectAddedEventHandler    evtHdlr3 = null;
		private _dispSolutionEvents_ProjectRemovedEventHandler  evtHdlr4 = null;
		private _dispSolutionEvents_ProjectRenamedEventHandler  evtHdlr5 = null;
		private _dispProjectItemsEvents_ItemAddedEventHandler   evtHdlr6 = null;
		private _dispProjectItemsEvents_ItemRemovedEventHandler evtHdlr7 = null;
		private _dispDocumentEvents_DocumentSavedEventHandler   evtHdlr8 = null;

		/// <summary>
		/// This holds the full names of text documents whose ProjectItem could not be read when
		/// they were saved. OnBeforeExecute clears it before Project.AddClass runs, and
		/// OnAfterExecute turns it into refresh entries afterwards.
		/// </summary>
		private ArrayList mFileListSaved = new ArrayList();

		// Constructor
		public ClassExplorerCtrl()
		{
			// The setting is read before InitializeComponent because that method copies
			// bCategoryDisplay into categorySwitch.Checked.
			ConfigItemsLib.ConfigItems configItems = new ConfigItemsLib.ConfigItems();
			string cfgItem = configItems.GetConfigItem("Autodesk/Wizards/ObjectARX/ClassExplorer/CategorizeMembers");

			// bool.Parse throws unless the stored value is "True" or "False" (case-insensitive),
			// and that would abort construction.
			bCategoryDisplay = bool.Parse(cfgItem);

			InitializeComponent();

			// The tree font is created bold in InitializeComponent. boldFont ORs the Bold bit into
			// that style and regularFont masks it out, so both fonts keep any other style bits.
			boldFont    = new System.Drawing.Font(classExplorer.Font, System.Drawing.FontStyle.Bold    | classExplorer.Font.Style);
			regularFont = new System.Drawing.Font(classExplorer.Font, ~System.Drawing.FontStyle.Bold & classExplorer.Font.Style);
		}

		// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			// RefreshThread loops forever and never exits on its own, so it is stopped here before
			// the IDE events are detached.
			if (refreshThread != null && refreshThread.IsAlive)
				refreshThread.Abort();

			// This call does nothing if LoadClassExplorer never ran, because the event fields are
			// still null.
			DisconnectIDEEvents();

			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		// This function is only to be called once per session. 
		// We are creating a new object next time, which will generate other events.
		//
		public void LoadClassExplorer(_DTE DTE, string path)
		{
			mDte = DTE;

			// Everything after the last backslash is dropped. For "C:\a\b.dll" this keeps "C:\a\".
			// If the path has no backslash, the files are looked up by bare name.
			mszSatelliteDllPath = path.Substring(0, path.LastIndexOf('\\') + 1);

			catXml = new XmlDocument();
			catXml.Load(mszSatelliteDllPath + "classmethodGroups.xml");

			mnuXml = new XmlDocument();
			mnuXml.Load(mszSatelliteDllPath + "ArxAddInWiz7.xml");

			// Set Classexplorer size
			classExplorer.Location = new System.Drawing.Point(0, errorIndex);
			classExplorer.Width = this.Width;
			classExplorer.Height = this.Height - errorIndex;

			// PopulateSolution returns at once, and the tree is filled later on the UI thread. The
			// event hookup that follows does not wait for it.
			PopulateSolution();

			ConnectIDEEvents();

			// Create & Start the RefreshThread
			refreshStack = new ArrayList();
			// refreshStack is created just above, before the loop starts, because the loop reads
			// its Count on every pass.
			refreshThread = new Thread(new ThreadStart(RefreshThread));
			refreshThread.Name = "RefreshThread";
			refreshThread.Start();
		}

		/// <summary>
		/// This builds the child controls. The tree starts with a plain "Loading" TreeNode, which
		/// PopulateSolutionExec replaces. The checkbox handler is attached only after Checked has
		/// been set, so the initial value does not toggle bCategoryDisplay.
		/// </summary>
		private void InitializeComponent()
		{
			// Create a ResourceManager to retrieve resources.
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ClassExplorerCtrl));

			this.components = new System.ComponentModel.Container();

			// Controls
			this.classExplorer = new System.Windows.Forms.TreeView();
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.buttonImageList = new System.Windows.Forms.ImageList(this.components);
			this.categorySwitch = new System.Windows.Forms.CheckBox();
			this.refreshControlButton = new System.Windows.Forms.Button();
			this.SuspendLayout();

			// Class Explorer
			this.classExplorer.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.classExplorer.ContextMenu = this.contextMenu;
			this.classExplorer.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.classExplorer.FullRowSelect = true;
			this.classExplorer.HideSelection = false;
			this.classExplorer.HotTracking = true;
			this.classExplorer.ImageList = this.imageList;
			this.classExplorer.Location = new System.Drawing.Point(0, 24);
			this.classExplorer.Name = "classExplorer";
			this.classExplorer.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
																					  new System.Windows.Forms.TreeNode("Loading node, please wait...")});
			this.classExplorer.Size = new System.Drawing.Size(184, 352);
			this.classExplorer.TabIndex = 0;
			this.classExplorer.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.classExplorer_AfterExpand);
			this.classExplorer.DoubleClick += new System.EventHandler(this.classExplorer_DoubleClick);
			this.contextMenu.Popup += new System.EventHandler(this.contextMenu_Popup);

			// Image list for the Class Explorer tree.
			this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.imageList.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;

			// ButtonImageList
			this.buttonImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.buttonImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.buttonImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("buttonImageList.ImageStream")));
			this.buttonImageList.TransparentColor = System.Drawing.Color.Transparent;

			// CategorySwitch
			this.categorySwitch.Location = new System.Drawing.Point(0, 4);
			this.categorySwitch.Name = "categorySwitch";
			this.categorySwitch.Size = new System.Drawing.Size(184, 16);
			this.categorySwitch.TabIndex = 1;
			this.categorySwitch.Text = "Group by Type";
			this.categorySwitch.Checked = bCategoryDisplay;
			this.categorySwitch.CheckedChanged += new System.EventHandler(this.categorySwitch_CheckedChanged);

			// refreshControlButton
			this.refreshControlButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.refreshControlButton.Image = ((System.Drawing.Bitmap)(resources.GetObject("refreshControlButton.Image")));
			this.refreshControlButton.Location = new System.Drawing.Point(160, 0);
			this.refreshControlButton.Name = "refreshControlButton";
			this.refreshControlButton.Size = new System.Drawing.Size(24, 24);
			this.refreshControlButton.TabIndex = 2;
			this.refreshControlButton.Tag = "Refresh view";
			this.refreshControlButton.Click += new System.EventHandler(this.refreshControlButton_Click);

			// UserControl
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.refreshControlButton,
																		  this.categorySwitch,
																		  this.classExplorer});
			this.Name = "ClassExplorerCtrl";
			this.Size = new System.Drawing.Size(184, 376);
			this.ResumeLayout(false);
		}

		#region Populate
		// Fill the Class Explorer Treeview with Solution Projects
		public void PopulateSolution()
		{
			// The rebuild runs on a new thread so the caller is not blocked. The same path is used
			// when the solution opens, when the checkbox is toggled and when the refresh button is
			// clicked.
			Thread thread = new Thread(new ThreadStart(this.PopulateSolutionThread));
			thread.Name = "PopulateSolution";
			thread.Start();
		}

		private void PopulateSolutionThread()
		{
			// The thread waits 1.5 seconds before marshalling the rebuild to the UI thread. Invoke
			// blocks this worker until PopulateSolutionExec has finished.
			Thread.Sleep(1500);
			Invoke(new RunPopulateSolution(this.PopulateSolutionExec));
		}

		/// <summary>
		/// This clears the tree and adds one node for each project whose Kind matches the GUID.
		/// Each node gets an Expandable placeholder, so the tree shows an expand glyph and
		/// AfterExpand knows the project has not been loaded yet.
		/// </summary>
		private void PopulateSolutionExec()
		{
			classExplorer.BeginUpdate();
			classExplorer.Nodes.Clear();

			foreach (EnvDTE.Project project in mDte.Solution)
			{
				if (project.Kind == "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}")
				{
					ClassExplorerTreeNode node = new ClassExplorerTreeNode(project);
					node.NodeFont = regularFont;
					classExplorer.Nodes.Add(node);

					ClassExplorerTreeNode expNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
					expNode.NodeFont = regularFont;
					node.Nodes.Add(expNode);
				}
			}

			// If no project qualifies, a single NoProject node is shown so the tree is not empty.
			if (classExplorer.Nodes.Count == 0)
			{
				ClassExplorerTreeNode node = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.NoProject);
				node.NodeFont = regularFont;
				classExplorer.Nodes.Add(node);
			}

			classExplorer.EndUpdate();

			// Expanding the first node raises AfterExpand. For a project node that has only its
			// placeholder, this loads that project's classes at once.
			if (classExplorer.Nodes.Count > 0)
				classExplorer.Nodes[0].Expand();
		}

		// Fill the Class Explorer Treeview with Projects Elements
		public void PopulateProject(System.Windows.Forms.TreeNode node)
		{
			// This follows the same pattern as PopulateSolution, but with no delay, and the node
			// is passed as the thread's start argument.
			Thread thread = new Thread(new ParameterizedThreadStart(this.PopulateProjectThread));
			// The node is handed to the worker as its start argument, which the worker passes
			// back through Invoke to the UI-thread method.
			thread.Name = "PopulateProject";
			thread.Start(node);
		}

		private void PopulateProjectThread(object node)
		{
			object[] args = new object[] { node };
			// Invoke needs the node wrapped in an object array that matches the RunPopulateProject
			// signature.
			Invoke(new RunPopulateProject(this.PopulateProjectExec), args);
		}

		/// <summary>
		/// The project's children are replaced by one node for each class element at the top level
		/// of its code model. Elements of other kinds, such as namespaces, are skipped along with
		/// anything nested inside them.
		/// </summary>
		private void PopulateProjectExec(System.Windows.Forms.TreeNode treeNode)
		{
			classExplorer.BeginUpdate();
			ClassExplorerTreeNode node = (ClassExplorerTreeNode)treeNode;
			node.Nodes.Clear();
			EnvDTE.Project project = node.getProject();

			foreach (CodeElement element in project.CodeModel.CodeElements)
				if (element.Kind == vsCMElement.vsCMElementClass)
				{
					ClassExplorerTreeNode cNode = new ClassExplorerTreeNode(element);
					cNode.NodeFont = regularFont;
					node.Nodes.Add(cNode);

					ClassExplorerTreeNode expNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
					expNode.NodeFont = regularFont;
					cNode.Nodes.Add(expNode);
				}

			classExplorer.EndUpdate();
		}

		// Update the Class Explorer Treeview with Projects Elements
		private void UpdateProjectExec(object obj)
		{
			// This updates the tree incrementally instead of rebuilding it. Existing class nodes
			// are renamed from their code element, nodes whose element throws are removed, and
			// then any class of the project not yet in the tree is added with a placeholder.
			EnvDTE.Project project = (EnvDTE.Project)obj;
			ClassExplorerTreeNode node = FindNode(null, project.Name, false);
			// A project of a kind the tree does not list has no node
			if (node == null)
				return;

			// Update existing Classes.
			for (int i = 0; i < node.Nodes.Count; i++)
			{
				ClassExplorerTreeNode classNode = (ClassExplorerTreeNode)node.Nodes[i];

				try
				{
					CodeElement codeClass = classNode.getCodeElement();

					classNode.Text = codeClass.Name;
				}
				catch
				{
					classNode.Remove();
					// After a Remove, the next sibling shifts into index i. Decrementing here
					// makes the loop visit that sibling instead of skipping it.
					i--;

					System.Diagnostics.Trace.WriteLine("Exception: UpdateProjectExec");
				}
			}

			// Add new Classes
			foreach (CodeElement element in project.CodeModel.CodeElements)
				if (element.Kind == vsCMElement.vsCMElementClass)
				{
					// New classes are matched only by the direct child's label. A class renamed in
					// the loop above is therefore not added a second time.
					ClassExplorerTreeNode classNode = FindNode(node, element.Name, false);
					if (classNode == null)
					{
						// Add new sub-Class
						classNode = new ClassExplorerTreeNode(element);
						classNode.NodeFont = regularFont;
						node.Nodes.Add(classNode);

						ClassExplorerTreeNode expNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
						expNode.NodeFont = regularFont;
						classNode.Nodes.Add(expNode);
					}
				}
		}


		// Find Category that class implements.
		private bool ClassHasMethod (VCCodeClass codeClass, string signature)
		{
			// This reports whether any function of codeClass has a prototype (return type plus
			// parameter types) exactly equal to signature. Callers must build the signature with
			// the same flags for a match to be possible.
			IEnumerator myEnum = codeClass.Functions.GetEnumerator();

			while (myEnum.MoveNext())
			{
				VCCodeFunction function = (VCCodeFunction)myEnum.Current;
				string        sig = function.get_Prototype((int)(vsCMPrototype.vsCMPrototypeType | vsCMPrototype.vsCMPrototypeParamTypes));

				if (sig == signature)
					return true;
			}
			return false;
		}

		private XmlNodeList    GetClassCategories(VCCodeClass classDef)
		{
			// The XPath matches a class entry named after the class itself or after any of its
			// direct bases. For class Foo with base Bar it becomes "./classes/class[@name = 'Foo'
			// or @name = 'Bar']".
			string q = "./classes/class[@name = '" + classDef.Name + "'";

			try
			{
				if (((classDef.Bases != null) && (classDef.Bases.Count > 0)))
				{
					foreach (VCCodeBase codeBase in classDef.Bases)
						q += " or @name = '" + codeBase.Name + "'";
				}
			}
			catch
			{
				// If enumerating the bases fails, the query keeps the names collected so far and
				// is still closed and run.
				System.Diagnostics.Trace.WriteLine("Exception: GetClassCategories #1");
			}

			q += "]";

			try
			{
				// SelectSingleNode returns the first matching class entry in document order. When
				// the class and a base are both listed, the earlier entry supplies the categories.
				XmlElement rootClassNode = (XmlElement)catXml.SelectSingleNode(q);
				if (rootClassNode == null)
					throw new ArgumentNullException();

				XmlNodeList nodesCategory = rootClassNode.SelectNodes("./method_group");
				if (nodesCategory == null)
					throw new ArgumentNullException();

				return nodesCategory;
			}
			catch
			{
				System.Diagnostics.Trace.WriteLine("Exception: GetClassCategories #2");
			}

			// A null result means the class has no categories. Callers treat this as sending every
			// member to the unclassified node.
			return null;
		}

		/// <summary>
		/// Entry point from DispatchUpdateNode for class nodes and base-class nodes.
		/// </summary>
		public void PopulateClass(System.Windows.Forms.TreeNode node)
		{
			Thread thread = new Thread(new ParameterizedThreadStart(this.PopulateClassThread));
			thread.Name = "PopulateClass";
			thread.Start(node);
		}

		// Populate Class node with its members
		private void PopulateClassThread(object node)
		{
			// Exceptions from Invoke, for example when the control's handle is gone, are swallowed
			// here, unlike the other populate threads.
			try
			{
				object[] args = new object[] { node };
				Invoke(new RunPopulateClass(this.PopulateClassExec), args);
			}
			catch
			{
			}
		}

		/// <summary>
		/// This rebuilds a class node in a fixed order: first the BaseClasses node with a
		/// placeholder, then one node per category and the UnclassifiedMembers node when grouping
		/// is on, then the members, which CreateMemberNode places. UpdateClassExec and
		/// FindMethodNodes depend on the BaseClasses node coming first.
		/// </summary>
		private void PopulateClassExec(System.Windows.Forms.TreeNode treeNode)
		{
			classExplorer.BeginUpdate();

			try
			{
				// Get ClassNode
				ClassExplorerTreeNode classNode = (ClassExplorerTreeNode)treeNode;

				classNode.Nodes.Clear();

				// Add Base Class node
				ClassExplorerTreeNode baseClass = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.BaseClasses);
				baseClass.NodeFont = regularFont;
				classNode.Nodes.Add(baseClass);

				// Create expandable node
				ClassExplorerTreeNode expNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
				expNode.NodeFont = regularFont;
				baseClass.Nodes.Add(expNode);

				// Get the class
				VCCodeClass     theClass = (VCCodeClass)classNode.getCodeElement();

				// Create Category Node in Method List.
				if (bCategoryDisplay)
				{
					// If the class has no category entry, only the UnclassifiedMembers node is
					// added, and every member lands in it.
					try
					{
						XmlNodeList nodesCategory = GetClassCategories(theClass);
						if (nodesCategory == null)
							throw new ArgumentNullException();

						// Step thru methods
						foreach (XmlElement xe in nodesCategory)
						{
							ClassExplorerTreeNode node = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Category);
							node.Text = xe.GetAttribute("name");
							node.NodeFont = regularFont;

							classNode.Nodes.Add(node);
						}
					}
					catch
					{
						System.Diagnostics.Trace.WriteLine("Exception: PopulateClassExec");
					}

					ClassExplorerTreeNode uncategorized = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.UnclassifiedMembers);
					uncategorized.NodeFont = regularFont;
					classNode.Nodes.Add(uncategorized);
				}

				// Add a node for each class member
				VCCodeElements  children = (VCCodeElements)theClass.Children;
				// The VC code model collections are indexed from 1, so the loop runs from 1
				// through Count inclusive.
				for (int i = 1; i <= children.Count; i++)
				{
					VCCodeElement element = (VCCodeElement)children.Item(i);

					if (element != null)
						CreateMemberNode(classNode, element);
				}
			}
			catch {}

			// EndUpdate sits outside the try block so the tree always resumes drawing, even when
			// population stops partway.
			classExplorer.EndUpdate();
		}

		// Update Classes
		private void UpdateClassExec(TreeNode treeNode)
		{
			// Get ClassNode
			ClassExplorerTreeNode classNode = (ClassExplorerTreeNode)treeNode;

			// Check node
			if ((classNode.Nodes).Count == 1)
				if (((ClassExplorerTreeNode)classNode.Nodes[0]).getNodeType() == ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable
					|| ((ClassExplorerTreeNode)classNode.Nodes[0]).getNodeType() == ClassExplorerTreeNode.ClassExplorerTreeNodeType.Error)
					return;

			// Get VCCodeClass
			VCCodeClass theClass = (VCCodeClass)classNode.getCodeElement();

			// Get Base Class node
			TreeNode baseClass = FindNode(classNode, ClassExplorerTreeNode.ClassExplorerTreeNodeType.BaseClasses, false);
			// Class nodes still holding only a placeholder or an Error node were returned from
			// above, so from here on the node has been loaded. The base-class list is reconciled
			// first: base nodes whose label Bases.Find cannot locate are removed, and missing
			// bases are appended with a placeholder.
			try
			{
				if (theClass.Bases != null)
				{
					VCCodeElements bases = (VCCodeElements)theClass.Bases;

					// Remove unused Base Classes (from view)
					for (int i = 0; i < baseClass.Nodes.Count; i++)
					{
						ClassExplorerTreeNode node = (ClassExplorerTreeNode)baseClass.Nodes[i];

						if (bases.Find(node.Text) == null)
						{
							node.Remove();
							i--;
						}
					}

					// Add new Base Classes
					for (int i = 1; i <= bases.Count; i++)
					{
						VCCodeElement element = (VCCodeElement)bases.Item(i);

						if (element != null)
						{
							if (element.Kind == vsCMElement.vsCMElementVCBase)
							{
								VCCodeBase       myCodeBase = (VCCodeBase)element;
								VCCodeClass      myCodeClass = (VCCodeClass)myCodeBase.Class;
								// Existing base nodes are matched by the base class's name, so
								// each base is listed once.
								ClassExplorerTreeNode baseClassNode = FindNode(baseClass, myCodeClass.Name, false);
								if (baseClassNode == null)
								{
									baseClassNode = new ClassExplorerTreeNode(element);
									baseClassNode.NodeFont = regularFont;
									baseClass.Nodes.Add(baseClassNode);

									ClassExplorerTreeNode expNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
									expNode.NodeFont = regularFont;
									baseClassNode.Nodes.Add(expNode);
								}
							}
						}
					}
				}
				else
				{
					baseClass.Nodes.Clear();
				}
			}
			catch
			{
				// Class has no Bases so we can remove old childrens.
				baseClass.Nodes.Clear();

				// The Error node is treated like a placeholder by AfterExpand and by the check at
				// the top, so the next expansion tries to load the bases again.
				ClassExplorerTreeNode node = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Error);
				node.NodeFont = regularFont;
				baseClass.Nodes.Add(node);

				System.Diagnostics.Trace.WriteLine("Exception: UpdateClassExec #1");
			}

			// Update CodeElements.
			if (bCategoryDisplay)
			{
				// With grouping on, members are grandchildren of the class node. Function labels
				// are recomputed from their code element, and any node whose element can no longer
				// be read is removed.
				for (int i = 0; i < classNode.Nodes.Count; i++)
				{
					TreeNode categoryNode = classNode.Nodes[i];
					for (int j = 0; j < categoryNode.Nodes.Count; j++)
					{
						ClassExplorerTreeNode child = (ClassExplorerTreeNode)categoryNode.Nodes[j];

						try
						{
							vsCMElement ct = child.getCodeElementKind();

							if (ct == vsCMElement.vsCMElementFunction)
							{
								// Find functions
								VCCodeFunction codeFunction = (VCCodeFunction)child.getCodeElement();
								child.Text = CodeElementName(codeFunction);
							}
						}
						catch
						{
							child.Remove();
							j--;
							System.Diagnostics.Trace.WriteLine("Exception: UpdateClassExec #2");
						}
					}
				}
			}
			else
			{
				// Without grouping, the same refresh runs over the direct children. Non-function
				// children such as the BaseClasses node are left untouched.
				for (int j = 0; j < classNode.Nodes.Count; j++)
				{
					ClassExplorerTreeNode child = (ClassExplorerTreeNode)classNode.Nodes[j];

					try
					{
						vsCMElement ct = child.getCodeElementKind();

						if (ct == vsCMElement.vsCMElementFunction)
						{
							// Find functions
							VCCodeFunction codeFunction = (VCCodeFunction)child.getCodeElement();
							child.Text = CodeElementName(codeFunction);
						}
					}
					catch
					{
						child.Remove();
						j--;

						System.Diagnostics.Trace.WriteLine("Exception: UpdateClassExec #3");
					}
				}
			}

			// Add new Child members
			VCCodeElements children = (VCCodeElements)theClass.Children;
			// A member is added only if no node carries its CodeElementName label. This means a
			// member whose signature changed appears as a new node once the old one has been
			// removed above.
			for (int i = 1; i <= children.Count; i++)
			{
				VCCodeElement element = (VCCodeElement)children.Item(i);

				if (element != null)
				{
					// Find the method if already exist
					string  signature = CodeElementName(element);

					// The lookup uses the original treeNode parameter, which is the same node as
					// classNode.
					TreeNode memberNode = FindMethodNodeInClassNode(treeNode, signature);
					if (memberNode == null)
					{
						CreateMemberNode(classNode, element);
					}
				}
			}

			// Check if current class is the root Class itself
			if (classNode.isRootClass())
			{
				// Highlight the ancestors methods overridden by the root Class
				VCCodeClass rootClass = (VCCodeClass)classNode.getRootClass();
				// For the root class, each of its functions is looked up across the whole class
				// subtree, which includes any expanded base classes.
				children = (VCCodeElements)rootClass.Children;
				IEnumerator mbrEnum = children.GetEnumerator();
				while (mbrEnum.MoveNext())
				{
					VCCodeElement element = (VCCodeElement)mbrEnum.Current;

					if (element != null)
					{
						if (element.Kind == vsCMElement.vsCMElementFunction)
						{
							string signature = CodeElementName(element);

							// Find matching signature methods node
							ArrayList nodes = FindMethodNodes(classNode, signature);

							// FindMethodNodes returns nodes in tree order, and the BaseClasses
							// node is the first child, so the root's own member comes last. If a
							// signature appears in two expanded bases and in the root, Count is 3
							// and indexes 0 and 1 are marked.
							for (int i = 0; i < nodes.Count - 1; i++)
							{
								TreeNode memberNode = (TreeNode)nodes[i];
								memberNode.NodeFont = boldFont;
								memberNode.ForeColor = System.Drawing.Color.Red;
							}
						}
					}
				}
			}
			else
			{
				// Find missing members in child classes
				if (bCategoryDisplay)
				{
					// For a base-class node, each member label is checked against the root class,
					// and the red highlight is either set or cleared. This keeps the marks current
					// after the root gains or loses an override.
					for (int i = 0; i < classNode.Nodes.Count; i++)
					{
						TreeNode categoryNode = classNode.Nodes[i];
						for (int j = 0; j < categoryNode.Nodes.Count; j++)
						{
							ClassExplorerTreeNode child = (ClassExplorerTreeNode)categoryNode.Nodes[j];

							string method = child.Text;

							if (ClassHasMethod((VCCodeClass)classNode.getRootClass(), method))
							{
								child.NodeFont = boldFont;
								child.ForeColor = System.Drawing.Color.Red;
							}
							else
							{
								child.NodeFont = regularFont;
								child.ForeColor = classExplorer.ForeColor;
							}
						}
					}
				}
				else
				{
					for (int j = 0; j < classNode.Nodes.Count; j++)
					{
						ClassExplorerTreeNode child = (ClassExplorerTreeNode)classNode.Nodes[j];

						string method = child.Text;

						if (ClassHasMethod((VCCodeClass)classNode.getRootClass(), method))
						{
							child.NodeFont = boldFont;
							child.ForeColor = System.Drawing.Color.Red;
						}
						else
						{
							child.NodeFont = regularFont;
							child.ForeColor = classExplorer.ForeColor;
						}
					}
				}
			}
		}

		// Update Classes
		private void UpdateClassExec(object obj)
		{
			// Get VCCodeClass
			VCCodeClass     theClass = (VCCodeClass)obj;

			// Find related to ClassNode.
			ArrayList nodes = FindClassNodes(null, theClass);
			// The same class can appear in several places: as a root under its project and as a
			// base under other classes. Every occurrence found by name and file is updated.
			for (int i = 0; i < nodes.Count; i++)
			{
				UpdateClassExec((TreeNode)nodes[i]);
			}
		}

		/// <summary>
		/// This is called for a BaseClasses node. PopulateBaseClassExec reads the owning class from
		/// that node's Parent.
		/// </summary>
		public void PopulateBaseClass(System.Windows.Forms.TreeNode node)
		{
			Thread thread = new Thread(new ParameterizedThreadStart(this.PopulateBaseClassThread));
			thread.Name = "PopulateBaseClass";
			thread.Start(node);
		}

		// Populate Basec Class node
		private void PopulateBaseClassThread(object node)
		{
			object[] args = new object[] { node };
			Invoke(new RunPopulateBaseClass(this.PopulateBaseClassExec), args);
		}

		/// <summary>
		/// This replaces the children of the BaseClasses node with one node per base, each with a
		/// placeholder so that base can be expanded into its own members and bases.
		/// </summary>
		private void PopulateBaseClassExec(System.Windows.Forms.TreeNode treeNode)
		{
			classExplorer.BeginUpdate();

			// get class node
			ClassExplorerTreeNode node = (ClassExplorerTreeNode)treeNode.Parent;
			treeNode.Nodes.Clear();

			// Get Class
			VCCodeClass theClass = (VCCodeClass)node.getCodeElement();

			try
			{
				if (theClass.Bases != null)
				{
					VCCodeElements bases = (VCCodeElements)theClass.Bases;

					// Bases is indexed from 1, like the other VC code model collections.
					for (int i = 1; i <= bases.Count; i++)
					{
						VCCodeElement element = (VCCodeElement)bases.Item(i);

						if (element != null)
						{
							if (element.Kind == vsCMElement.vsCMElementVCBase)
							{
								ClassExplorerTreeNode enode = new ClassExplorerTreeNode(element);
								enode.NodeFont = regularFont;
								treeNode.Nodes.Add(enode);

								ClassExplorerTreeNode expNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
								expNode.NodeFont = regularFont;
								enode.Nodes.Add(expNode);
							}
						}
					}
				}
			}
			catch
			{
				// Class has no Bases so we can remove old childrens.
				treeNode.Nodes.Clear();

				// Any failure leaves a single Error node, which AfterExpand treats as unloaded, so
				// expanding the node again retries.
				ClassExplorerTreeNode nodex = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Error);
				nodex.NodeFont = regularFont;
				treeNode.Nodes.Add(nodex);

				System.Diagnostics.Trace.WriteLine("Exception: PopulateBaseClassExec");
			}

			classExplorer.EndUpdate();
		}
		#endregion

		#region Class Explorer Helper
		/// <summary>
		/// This label text also serves as the lookup key: UpdateClassExec and FindMethodNodes
		/// compare node labels against it.
		/// </summary>
		private string CodeElementName(VCCodeElement codeElement)
		{
			switch (codeElement.Kind)
			{
				case vsCMElement.vsCMElementFunction:
					VCCodeFunction codeFunction = codeElement as VCCodeFunction;
					if (codeFunction != null)
					{
						try
						{
							// Constructors, destructors and the ACRX_DECLARE_MEMBERS macro get a
							// label with parameter types only. Other functions also include the
							// return type. If the prototype cannot be read, the bare name is used.
							if ((codeFunction.FunctionKind == vsCMFunction.vsCMFunctionConstructor) || 
								codeFunction.FunctionKind == vsCMFunction.vsCMFunctionDestructor||
								(codeFunction.Name.IndexOf("ACRX_DECLARE_MEMBERS") != -1))
							{
								return codeFunction.get_Prototype((int)vsCMPrototype.vsCMPrototypeParamTypes);
							}
							return codeFunction.get_Prototype((int)(vsCMPrototype.vsCMPrototypeType | vsCMPrototype.vsCMPrototypeParamTypes));
						}
						catch
						{
							System.Diagnostics.Trace.WriteLine("Exception: CodeElementName");
							return codeFunction.Name;
						}
					}
					return codeElement.Name;
			}
			return  codeElement.Name;
		}

		/// <summary>
		/// Only function elements get a node, and any other kind returns null. Its image index
		/// starts at methodIndex, constructorIndex or destructorIndex. It is then raised by 1 for
		/// protected or 2 for private, by 3 for virtual and by 6 for static. A private virtual
		/// method gets 3+2+3=8, and a protected virtual destructor gets 15+1+3=19.
		/// </summary>
		private ClassExplorerTreeNode CreateMemberNode(TreeNode classNode, VCCodeElement memberElement)
		{
			// Create new member node
			switch (memberElement.Kind)
			{
				case vsCMElement.vsCMElementFunction:
					VCCodeFunction function = (VCCodeFunction)memberElement;
					// Determine the method type
					int type = methodIndex;
					if (function.FunctionKind == vsCMFunction.vsCMFunctionConstructor)
						type = constructorIndex;
					else if (function.FunctionKind == vsCMFunction.vsCMFunctionDestructor)
						type = destructorIndex;
					if (function.Access == vsCMAccess.vsCMAccessProtected)
						type++;
					else if (function.Access == vsCMAccess.vsCMAccessPrivate)
						type += 2;
					if (function.IsVirtual)
						type += 3;
					string s = function.DeclarationText;
					// Static is detected from the declaration text starting with "static". The
					// length test prevents Substring from throwing on shorter text.
					if ((s.Length >= 6) && s.Substring(0, 6) == "static")
						type+= 6;
					// The macro always uses acrxMacroIndex, overriding every adjustment above.
					if (function.Name.IndexOf("ACRX_DECLARE_MEMBERS") != -1)
						type = acrxMacroIndex;

					ClassExplorerTreeNode cNode = (ClassExplorerTreeNode)classNode;

					// Create node
					ClassExplorerTreeNode node = new ClassExplorerTreeNode(memberElement);
					node.NodeFont = regularFont;
					node.ImageIndex = node.SelectedImageIndex = type;

					// With grouping on, the member goes under the first category whose method list
					// names the function. Matching is by name only, so all overloads share a
					// category. If no category matches or anything throws, the member goes under
					// UnclassifiedMembers.
					if (bCategoryDisplay)
					{
						// Find the correct category to add element
						VCCodeClass mainNode = (VCCodeClass)cNode.getCodeElement();

						try
						{
							XmlNodeList nodesCategory = GetClassCategories(mainNode);
							if (nodesCategory == null)
								throw new ArgumentNullException();

							// Do the search string
							string searchString = "./method[@name = '" + function.Name + "']";

							// Step thru methods
							foreach (XmlElement xe in nodesCategory)
							{
								// See if this is a match
								XmlNodeList nodesMatch = xe.SelectNodes(searchString);
								if (nodesMatch.Count > 0)
								{
									// add to Group Title
									string categoryName = xe.GetAttribute("name");
									TreeNode category = FindNode(classNode, categoryName, false);
									category.Nodes.Add(node);
									break;
								}
							}
							// If no category matched, the node is still unattached. Throwing here
							// routes it to the catch block and the UnclassifiedMembers node.
							if (node.Parent == null)
								throw new ArgumentNullException();
						}
						catch
						{
							TreeNode category = FindNode(classNode, ClassExplorerTreeNode.ClassExplorerTreeNodeType.UnclassifiedMembers, false);
							category.Nodes.Add(node);

							System.Diagnostics.Trace.WriteLine("Exception: CreateMemberNode");
						}
					}
					else
					{
						classNode.Nodes.Add(node);
					}

					// Check the class name against the node.		
					if (!cNode.isRootClass())
					{
						string vfunc = function.get_Prototype((int)(vsCMPrototype.vsCMPrototypeType | vsCMPrototype.vsCMPrototypeParamTypes));
						if (ClassHasMethod((VCCodeClass)cNode.getRootClass(), vfunc))
						{
							node.NodeFont = boldFont;
							node.ForeColor = System.Drawing.Color.Red;
						}
					}

					return node;
			}
			return null;
		}

		/// <summary>
		/// Public methods that take a single TreeNode can be named in a builtin menu entry, and
		/// ContextMenuHandler calls them through InvokeMember. This one walks the class node's
		/// children; with grouping on it treats each child as a category.
		/// </summary>
		public void ImplementAllMethodsToClass(TreeNode treeNode)
		{
			try
			{
				ClassExplorerTreeNode classNode = (ClassExplorerTreeNode)treeNode;

				foreach (ClassExplorerTreeNode node in classNode.Nodes)
				{
					if (this.bCategoryDisplay)
						ImplementAllMethodsInCategoryToClass(node);
					else
						ImplementMethodToClass(node);
				}
			}
			catch
			{
				System.Diagnostics.Trace.WriteLine("Exception: ImplementAllMethodsToClass");
			}
		}

		/// <summary>
		/// This applies ImplementMethodToClass to each member under one category node. Failures for
		/// single members are caught inside that method, so the loop continues.
		/// </summary>
		public void ImplementAllMethodsInCategoryToClass(TreeNode treeNode)
		{
			try
			{
				ClassExplorerTreeNode catNode = (ClassExplorerTreeNode)treeNode;
			
				foreach (ClassExplorerTreeNode node in catNode.Nodes)
					ImplementMethodToClass(node);
			}
			catch
			{
				System.Diagnostics.Trace.WriteLine("Exception: ImplementAllMethodsInCategoryToClass");
			}
		}

		/// <summary>
		/// This adds to the root class a function with the same name, kind, return type, access and
		/// parameters as the chosen base member. The new function's body forwards the call to the
		/// base class. Constructors, destructors, the macro and static members are skipped.
		/// </summary>
		public void ImplementMethodToClass(TreeNode treeNode)
		{
			try
			{
				ClassExplorerTreeNode node = (ClassExplorerTreeNode)treeNode;

				// Get Method & Element
				VCCodeFunction function = (VCCodeFunction)node.getCodeElement();

				// Skip constructors, destructors, macros and static methods
				if (function.FunctionKind == vsCMFunction.vsCMFunctionConstructor || function.FunctionKind == vsCMFunction.vsCMFunctionDestructor 
					|| function.Name.IndexOf("ACRX_DECLARE_MEMBERS") != -1)
					return;
				if (function.DeclarationText.Substring(0, 6) == "static")
					return;

				// The member's parent is its class node, or a category node when grouping is on,
				// in which case the class node is one level higher.
				ClassExplorerTreeNode parent = (ClassExplorerTreeNode)node.Parent;
				if (bCategoryDisplay)
					parent = (ClassExplorerTreeNode)parent.Parent;

				// Retrieve root Class
				VCCodeClass mainClass = (VCCodeClass)parent.getRootClass();

				// Get the complete classes node hierarchy
				ArrayList ancestors = new ArrayList();
				// This walk collects only class and base nodes; project, BaseClasses and category
				// nodes are skipped. After Reverse, index 0 is the root class. For root Foo, base
				// Bar and deeper base Baz, the list is [Foo, Bar, Baz], so the call goes to Bar,
				// the immediate base on that path.
				for (ClassExplorerTreeNode tmp = node; tmp != null; tmp = (ClassExplorerTreeNode)tmp.Parent)
				{
					if (tmp.getCodeElementKind() == vsCMElement.vsCMElementClass || tmp.getCodeElementKind() == vsCMElement.vsCMElementVCBase)
						ancestors.Add(tmp);
				}
				ancestors.Reverse();

				// Retrieve the selected class where we want to add method
				VCCodeClass myClass = (VCCodeClass)((ClassExplorerTreeNode)ancestors[1]).getCodeElement();

				// Does class already implement method
				string prototype = function.get_Prototype((int)(vsCMPrototype.vsCMPrototypeType | vsCMPrototype.vsCMPrototypeParamTypes));
				// If the root already has this prototype, nothing is generated and the node is
				// only marked.
				if (ClassHasMethod(mainClass, prototype))
				{
					// Update Treenode
					node.NodeFont = boldFont;
					node.ForeColor = System.Drawing.Color.Red;
				}
				else
				{
					// A virtual source function is added with the virtual function kind, so the
					// new declaration is virtual too.
					vsCMFunction funcKind = function.FunctionKind;
					if (function.IsVirtual)
						funcKind = vsCMFunction.vsCMFunctionVirtual;

					// Create CPP file name from Header
					string file = mainClass.File;
					// The definition goes into the .cpp next to the header when such a file
					// exists, and otherwise into the header itself.
					file = file.Replace(".h", ".cpp");

					// See if file exists
					if (!File.Exists(file))
						file = mainClass.File;

					// Add Function to Class
					VCCodeFunction newFunction = (VCCodeFunction)mainClass.AddFunction(function.Name, funcKind, function.TypeString, -1, 
						function.Access, file);

					// Create methods content
					newFunction.IsConstant = function.IsConstant;
					newFunction.Comment = "-----------------------------------------------------------------------------";
					string parameters = "";

					// Copy parameters
					int count = 1;
					IEnumerator emnt = function.Parameters.GetEnumerator();
					while (emnt.MoveNext())
					{
						count++;
						VCCodeParameter item = (VCCodeParameter)emnt.Current;

						if (parameters != "")
							parameters += ", ";

						parameters += item.Name;
						if (item.Name == "")
							parameters += "param" + count;

						newFunction.AddParameter((item.Name == "" ? "param" + count : item.Name), item.TypeString, -1);
					}

					// Add method implementation code
					if (function.TypeString != "void")
					{
						newFunction.BodyText = "\t" + function.TypeString + " retCode =" + myClass.Name + "::" + function.Name + " (" + 
							parameters + ") ;\n" + "\treturn (retCode) ;\n";
					}
					else
					{
						newFunction.BodyText = "\t" + myClass.Name + "::" + function.Name + " (" + parameters + ") ;\n";
					}

					// Make it bold
					node.NodeFont = boldFont;
					node.ForeColor = System.Drawing.Color.Red;
				}
			}
			catch
			{
				System.Diagnostics.Trace.WriteLine("Exception: ImplementMethodToClass");
			}
		}
		#endregion

		#region Class Explorer Events
		/// <summary>
		/// The node is loaded only when its sole child is a placeholder or an Error node, so
		/// expanding an already loaded node does not rebuild it.
		/// </summary>
		private void classExplorer_AfterExpand(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			ClassExplorerTreeNode node = (ClassExplorerTreeNode)e.Node;
			if ((node.Nodes).Count == 1)
				if (((ClassExplorerTreeNode)node.Nodes[0]).getNodeType() == ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable
					|| ((ClassExplorerTreeNode)node.Nodes[0]).getNodeType() == ClassExplorerTreeNode.ClassExplorerTreeNodeType.Error)
					DispatchUpdateNode(node);
		}

		/// <summary>
		/// This opens the element's file in code view, or finds the window already showing it. It
		/// then scrolls to the element, selects its first line and toggles the node. Nodes without
		/// a code element do nothing.
		/// </summary>
		private void classExplorer_DoubleClick(object sender, System.EventArgs e)
		{
			ClassExplorerTreeNode node = (ClassExplorerTreeNode)classExplorer.SelectedNode;

			try
			{
				CodeElement codeClass = node.getCodeElement();
				if (codeClass != null)
				{
					VCCodeElement element = (VCCodeElement)codeClass;
					Window window = null;

					// The file is opened, or looked for, in the code view.
					if (!mDte.ItemOperations.IsFileOpen(element.File, Constants.vsViewKindCode))
					{
						window = mDte.ItemOperations.OpenFile(element.File, Constants.vsViewKindCode);
					}
					else
					{
						// window is reassigned on every pass, so if no document path matches, the
						// last window in the collection is used.
						foreach (Window win in mDte.Windows)
						{
							window = win;
							if (win.Document != null)
							{
								if (win.Document.Path + win.Document.Name == element.File)
								{
									break;
								}
							}
						}
					}

					// Activating the window makes its document the ActiveDocument, whose selection
					// is moved below.
					window.Activate();

					
					// Move cursor
					codeClass.StartPoint.TryToShow(vsPaneShowHow.vsPaneShowAsIs, codeClass.EndPoint);
					TextSelection selection = (TextSelection)mDte.ActiveDocument.Selection;
					selection.MoveToPoint(codeClass.StartPoint, false);
					selection.SelectLine();

					// Expand node
					node.Toggle();
				}
			}
			catch
			{
				System.Diagnostics.Trace.WriteLine("Exception: classExplorer_DoubleClick");
			}
		}
		#endregion

		#region ContextMenu
		/// <summary>
		/// This adds one menu item for each Entry under the node selected by query, all sharing
		/// ContextMenuHandler. The XmlNodes are returned in the same order. Because the menu is
		/// cleared before each build, a MenuItem.Index equals the position of its entry in this
		/// list.
		/// </summary>
		private ArrayList CreateContextMenuFromXml(string query)
		{
			ArrayList datamenu = new ArrayList();
			// Get the list of Entry that correspond to the query
			XmlNodeList list = mnuXml.SelectNodes(query + "/Entry");
			// Create new menu
			foreach (XmlNode xn in list)
			{
				MenuItem item = contextMenu.MenuItems.Add(xn.InnerText, new EventHandler(ContextMenuHandler));
				datamenu.Add(xn);
				// Handle separator
				XmlNode sep = xn.Attributes.GetNamedItem("separator");
				// A separator attribute equal to "true" (case-insensitive) sets BarBreak, which
				// starts the item in a new column divided by a vertical bar.
				if (sep != null)
					if (sep.Value.ToLower() == "true")
						item.BarBreak = true;
			}
			return datamenu;
		}

		/// <summary>
		/// The menu is rebuilt on every popup. The target node is the node under the cursor,
		/// otherwise the current selection, otherwise TopNode. The target is selected so that
		/// ContextMenuHandler acts on it through SelectedNode.
		/// </summary>
		private void contextMenu_Popup(object sender, System.EventArgs e)
		{
			// clear menu from all items
			contextMenu.MenuItems.Clear();

			// Get selected item under cursor
			Point cursorPosition = classExplorer.PointToClient(Cursor.Position);
			ClassExplorerTreeNode node = (ClassExplorerTreeNode)classExplorer.GetNodeAt(cursorPosition.X,cursorPosition.Y);

			// Select node
			if (node != null)
				// If node is under cursor
				classExplorer.SelectedNode = node;
			else
				if (classExplorer.SelectedNode != null)
					// Keep previous selected node
					node = (ClassExplorerTreeNode)classExplorer.SelectedNode;
				else
					// Select top node
					node = (ClassExplorerTreeNode)classExplorer.TopNode;

			// An empty tree, as after the solution was closed, has no node and no menu
			if (node == null)
				return;

			// Get node parent
			ClassExplorerTreeNode parent = (ClassExplorerTreeNode)node.Parent;

			// Handle contextMenu
			switch (node.getNodeType())
			{
				// The queries start with ".//", so the ClassExplorer element may be found at any
				// depth in mnuXml.
				case ClassExplorerTreeNode.ClassExplorerTreeNodeType.ProjectObjet:
					// Create menu from Project node
					contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/Project");
					break;

				case ClassExplorerTreeNode.ClassExplorerTreeNodeType.VCObject:
				{
					// Create menu elements
					VCCodeElement element = (VCCodeElement)node.getCodeElement();

					switch (element.Kind)
					{
						case vsCMElement.vsCMElementClass:
						case vsCMElement.vsCMElementVCBase:
						{
							if (node.isRootClass())
							{
								// Create menu for root Class
								contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/Class");
							}
							else
							{
								// Create menu for Base Class
								contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/BaseClass");
							}
						}
							break;
						// The owning class decides between the class-method and base-class-method
						// menus. Grouping adds a category level between the member and its class.
						case vsCMElement.vsCMElementFunction:
						{
							// If grouped by method action, retreive real node from node
							if (bCategoryDisplay)
								parent = (ClassExplorerTreeNode)parent.Parent;

							if (parent.isRootClass())
							{
								// Create menu for Class method
								contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/Class/Method");
							}
							else
							{
								// Create menu for Base Class method
								contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/BaseClass/Method");
							}
						}
							break;
						default:
							contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/Default");
							break;
					}
				}
					break;
				case ClassExplorerTreeNode.ClassExplorerTreeNodeType.Category:
				case ClassExplorerTreeNode.ClassExplorerTreeNodeType.UnclassifiedMembers:
					// The parent of a category node is its class node, so the root test picks the
					// class or base-class category menu.
					if (parent.isRootClass())
					{
						// Create category menu for Class
						contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/Class/Category");
					}
					else
					{
						// Create category menu for Baseclass
						contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/BaseClass/Category");
					}
					break;
				case ClassExplorerTreeNode.ClassExplorerTreeNodeType.BaseClasses:
					contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/BaseClass");
					break;
				default:
					contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/Default");
					break;
			}
		}

		/// <summary>
		/// If the entry's builtin attribute is "true", the method named by its wizard attribute is
		/// invoked on this control with the selected node. Otherwise the wizard attribute is a path
		/// handed to LaunchWizard, with the project's code model or the element as context. Node
		/// types other than project and VC object have no wizard action.
		/// </summary>
		private void ContextMenuHandler(object sender, System.EventArgs e) 
		{	
			MenuItem selectedItem = (MenuItem)sender;
			XmlNode xn = (XmlNode)(contextMenuItemData[selectedItem.Index]);
			if (xn == null)
				return;
			ClassExplorerTreeNode node = (ClassExplorerTreeNode)classExplorer.SelectedNode;

			XmlNode bi = xn.Attributes.GetNamedItem("builtin");
			if (bi != null)
			{
				if (bi.Value.ToLower() == "true")
				{
					object[] args = new Object[] { node };
					this.GetType().InvokeMember(xn.Attributes.GetNamedItem("wizard").InnerText, BindingFlags.InvokeMethod, null, this, args);
					return;
				}
			}

			switch (node.getNodeType())
			{
				case ClassExplorerTreeNode.ClassExplorerTreeNodeType.ProjectObjet:
				{
					EnvDTE.Project proj = node.getProject();
					if (proj != null)
						LaunchWizard(xn.Attributes.GetNamedItem("wizard").InnerText, proj.CodeModel);
				} break;

				case ClassExplorerTreeNode.ClassExplorerTreeNodeType.VCObject:
				{
					// Get Element/Code
					VCCodeElement element = (VCCodeElement)node.getCodeElement();
					if (element != null)
						LaunchWizard(xn.Attributes.GetNamedItem("wizard").InnerText, element);
				} break;
			}
		}
		#endregion

		#region IDE Events
		/// <summary>
		/// Creates the IDE event objects and their handlers, then hooks them through
		/// ReConnectIDEEvents; the command events are hooked once here.
		/// </summary>
		private void ConnectIDEEvents()
		{
			// Document events are requested for all documents. OnBeforeExecute and OnAfterExecute
			// look up each command's name themselves and react only to Project.AddClass.
			solutionEvents = mDte.Events.SolutionEvents;
			solutionItemsEvents = mDte.Events.SolutionItemsEvents;
			documentEvents = mDte.Events.get_DocumentEvents(null);
			commandEvents = mDte.Events.get_CommandEvents("{00000000-0000-0000-0000-000000000000}", 0);

			evtHdlr1 = new _dispSolutionEvents_AfterClosingEventHandler(OnAfterClosingSolution);
			evtHdlr2 = new _dispSolutionEvents_OpenedEventHandler(OnOpenedSolution);
			evtHdlr3 = new _dispSolutionEvents_ProjectAddedEventHandler(OnProjectAdded);
			evtHdlr4 = new _dispSolutionEvents_ProjectRemovedEventHandler(OnProjectRemoved);
			evtHdlr5 = new _dispSolutionEvents_ProjectRenamedEventHandler(OnProjectRenamed);
			evtHdlr6 = new _dispProjectItemsEvents_ItemAddedEventHandler(OnItemAdded);
			evtHdlr7 = new _dispProjectItemsEvents_ItemRemovedEventHandler(OnItemRemoved);
			evtHdlr8 = new _dispDocumentEvents_DocumentSavedEventHandler(OnDocumentSaved);

			commandEvents.BeforeExecute += new _dispCommandEvents_BeforeExecuteEventHandler(OnBeforeExecute);
			commandEvents.AfterExecute += new _dispCommandEvents_AfterExecuteEventHandler(OnAfterExecute);

			// The command handlers are attached once above. The solution, item and document
			// handlers are attached by ReConnectIDEEvents, which RefreshThread calls again every
			// second.
			ReConnectIDEEvents();
		}

		/// <summary>
		/// Unhooks every handler; nothing was hooked when the explorer was never loaded.
		/// </summary>
		private void DisconnectIDEEvents()
		{
			// solutionEvents is set only in ConnectIDEEvents, so a null value means there is
			// nothing to detach.
			if (solutionEvents == null)
				return;

			solutionEvents.AfterClosing -= evtHdlr1;
			solutionEvents.Opened -= evtHdlr2;
			solutionEvents.ProjectAdded -= evtHdlr3;
			solutionEvents.ProjectRemoved -= evtHdlr4;
			solutionEvents.ProjectRenamed -= evtHdlr5;
			solutionItemsEvents.ItemAdded -= evtHdlr6;
			solutionItemsEvents.ItemRemoved -= evtHdlr7;
			documentEvents.DocumentSaved -= evtHdlr8;

			commandEvents.BeforeExecute -= new _dispCommandEvents_BeforeExecuteEventHandler(OnBeforeExecute);
			commandEvents.AfterExecute -= new _dispCommandEvents_AfterExecuteEventHandler(OnAfterExecute);
		}

        /// <summary>
        /// Each handler is detached before it is attached again, so the repeated calls from
        /// RefreshThread do not stack duplicate handlers.
        /// </summary>
        private void ReConnectIDEEvents()
		{
			// Unconnect events
			solutionEvents.AfterClosing -= evtHdlr1;
			solutionEvents.Opened -= evtHdlr2;
			solutionEvents.ProjectAdded -= evtHdlr3;
			solutionEvents.ProjectRemoved -= evtHdlr4;
			solutionEvents.ProjectRenamed -= evtHdlr5;
			solutionItemsEvents.ItemAdded -= evtHdlr6;
			solutionItemsEvents.ItemRemoved -= evtHdlr7;
			documentEvents.DocumentSaved -= evtHdlr8;

			// Connect events
			solutionEvents.AfterClosing += evtHdlr1;
			solutionEvents.Opened += evtHdlr2;
			solutionEvents.ProjectAdded += evtHdlr3;
			solutionEvents.ProjectRemoved += evtHdlr4;
			solutionEvents.ProjectRenamed += evtHdlr5;
			solutionItemsEvents.ItemAdded += evtHdlr6;
			solutionItemsEvents.ItemRemoved += evtHdlr7;
			documentEvents.DocumentSaved += evtHdlr8;
		}

		#region Commands
		public void OnBeforeExecute(string Guid, int ID, object CustomIn, object CustomOut, ref bool CancelDefault)
		{
			try
			{
				// The command's name is resolved from its group GUID and ID. If the lookup throws,
				// the exception is caught and logged.
				switch (mDte.Commands.Item(Guid, ID).Name)
				{
					case "Project.AddClass":
						// The list is emptied before the class is added, so afterwards it holds
						// only documents saved while that command ran.
						mFileListSaved.Clear();
						break;
				}
			}
			catch
			{
				System.Diagnostics.Trace.WriteLine("Exception: OnBeforeExecute");
			}
		}

		public void OnAfterExecute(string Guid, int ID, object CustomIn, object CustomOut)
		{
			try
			{
				switch (mDte.Commands.Item(Guid, ID).Name)
				{
					case "Project.AddClass":
						// The saved files are looked up in the first active project. Each one
						// found is queued as a file entry, which RefreshThread handles later.
						System.Array projects = (System.Array)this.mDte.ActiveSolutionProjects;
						EnvDTE.Project proj = (EnvDTE.Project)projects.GetValue(0);

						// Update new files 
						for (int i = 0; i < mFileListSaved.Count; i++)
						{
							string file = (string)mFileListSaved[i];

							// Find ProjectItem;
							ProjectItem item = proj.ProjectItems.Item(file);
					
							if (item != null)
								refreshStack.Add(new RefreshThreadInfo(item, vsCMElement.vsCMElementOther));
						}
						break;
				}
			}
			catch
			{
				System.Diagnostics.Trace.WriteLine("Exception: OnAfterExecute");
			}
		}
		#endregion

		#region Solution
		public void OnAfterClosingSolution()
		{
			// Closing the solution empties the tree, with no NoProject node. Opening a solution
			// fills it again through PopulateSolution.
			classExplorer.Nodes.Clear();
		}

		public void OnOpenedSolution()
		{
			PopulateSolution();
		}

		public void OnProjectAdded(EnvDTE.Project project)
		{
			// This applies the same kind test as PopulateSolutionExec. The new project node is
			// appended at the end with a placeholder.
			if (project.Kind == "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}")
			{
				ClassExplorerTreeNode node = new ClassExplorerTreeNode(project);
				node.NodeFont = regularFont;
				classExplorer.Nodes.Add(node);

				ClassExplorerTreeNode expNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
				expNode.NodeFont = regularFont;
				node.Nodes.Add(expNode);
			}
		}

		public void OnProjectRemoved(EnvDTE.Project project)
		{
			// Projects are found by label among the root nodes only. If no node matches, nothing
			// happens.
			ClassExplorerTreeNode node = FindNode(null, project.Name, false);
			if (node != null)
				node.Remove();
		}

		public void OnProjectRenamed(EnvDTE.Project project, string OldName)
		{
			ClassExplorerTreeNode node = FindNode(null, OldName, false);
			if (node != null)
				node.Text = project.Name;
		}
		#endregion

		#region Projects
		// Projects events
		public void OnItemAdded(EnvDTE.ProjectItem projectItem)
		{
			// Only physical files are queued. Their classes are re-read later by
			// RefreshThreadExec, not in this handler.
			if (projectItem.Kind == Constants.vsProjectItemKindPhysicalFile)
				refreshStack.Add(new RefreshThreadInfo(projectItem, vsCMElement.vsCMElementOther));
		}

		public void OnItemRemoved(EnvDTE.ProjectItem projectItem)
		{
			// A removed item updates its project at once rather than through the queue. Class
			// nodes whose element now throws are dropped.
			UpdateProjectExec(projectItem.ContainingProject);
		}

		#region Documents
		public void OnDocumentSaved(EnvDTE.Document doc)
		{
			try
			{
				// Reading doc.ProjectItem can throw. In that case the catch block remembers text
				// documents by full name for OnAfterExecute.
				if (doc.ProjectItem != null)
				{
					if (doc.ProjectItem.Kind == Constants.vsProjectItemKindPhysicalFile)
						refreshStack.Add(new RefreshThreadInfo(doc.ProjectItem, vsCMElement.vsCMElementOther));
				}
			}
			catch
			{
				/* Ignore exception from getting project item. Can occur if new
				 * break point or new document is added.
				 */
				if (doc.Kind == Constants.vsDocumentKindText)
				{
					mFileListSaved.Add(doc.FullName);
				}
			}
		}
		#endregion

		#endregion
		#endregion

		#region Refresh Thread
		/// <summary>
		/// This chooses the loader by node: a project node or a BaseClasses node (element kind
		/// Other), or a class or base node. Other nodes are ignored.
		/// </summary>
		private void DispatchUpdateNode(TreeNode treeNode)
		{
			ClassExplorerTreeNode node = (ClassExplorerTreeNode)treeNode;

			switch (node.getCodeElementKind())
			{
				case vsCMElement.vsCMElementOther:
					switch (node.getNodeType())
					{
						case ClassExplorerTreeNode.ClassExplorerTreeNodeType.ProjectObjet:
							PopulateProject(node);
							break;

						case ClassExplorerTreeNode.ClassExplorerTreeNodeType.BaseClasses:
							PopulateBaseClass(node);
							break;
					}
					break;

				case vsCMElement.vsCMElementClass:
				case vsCMElement.vsCMElementVCBase:
					PopulateClass(node);
					break;
			}
		}

		// Create a refreshThread used to avoid crash with project events
		private void RefreshThread()
		{
			// Main loop
			while (true)
			{
				try
				{
					// At most one queued entry is handled per pass, and each pass ends with a
					// one-second sleep, so a backlog drains at about one entry per second.
					if (refreshStack.Count > 0)
						Invoke(new RunRefreshThread(this.RefreshThreadExec));

                    // Connect IDE Events
					Invoke(new RunRefreshThread(this.ReConnectIDEEvents));

				}
				catch
				{
					System.Diagnostics.Trace.WriteLine("Exception: RefreshThread");
				}

				Thread.Sleep(1000);
			}
		}

		private void RefreshThreadExec()
		{
			// Entries are taken from the front, so they are handled in the order they were queued.
			RefreshThreadInfo info = (RefreshThreadInfo)refreshStack[0];

			refreshStack.RemoveAt(0);

			switch (info.objInfoKind)
			{
				case vsCMElement.vsCMElementOther:
					ProjectItem item = (ProjectItem)info.objInfo;
					VCFileCodeModel codeModel = (VCFileCodeModel)item.FileCodeModel;
					// A file entry queues each of its classes as a separate entry and then updates
					// the project's class list at once. A saved file with three classes yields
					// three entries, handled over the next three passes.
					foreach (CodeElement element in codeModel.Classes)
						if (element.Kind == vsCMElement.vsCMElementClass)
							refreshStack.Add(new RefreshThreadInfo(element, element.Kind));

					UpdateProjectExec(item.ContainingProject);
					break;

				case vsCMElement.vsCMElementClass:
					// A class entry refreshes every tree node that shows that class.
					UpdateClassExec(info.objInfo);
					break;
			}
		}
		#endregion
		
		#region Class Explorer Helper Function
		/// <summary>
		/// The search starts at the tree's first root node, or at the first child of from, and walks
		/// siblings; it returns the first node whose text matches exactly, or null.
		/// </summary>
		private ClassExplorerTreeNode FindNode(TreeNode from, string name, bool bRecurs)
		{
			TreeNode node = null;
			if (from == null)
				node = classExplorer.Nodes.Count > 0 ? classExplorer.Nodes[0] : null;
			else
				node = from.FirstNode;

			while (node != null)
			{
				// Match with node name
				if (node.Text == name)
					return (ClassExplorerTreeNode)node;

				// The search is depth-first: a node's children are searched before its next
				// sibling. Every call in this control passes false for bRecurs.
				if (bRecurs && node.Nodes.Count > 0)
				{	// Find in childs
					ClassExplorerTreeNode found = FindNode(node, name, bRecurs);
					if (found != null)
						return found;
				}
				node = node.NextNode;
			}
			return null;
		}

		/// <summary>
		/// This walks the nodes the same way as the name overload but compares node types instead.
		/// It is used to find the BaseClasses and UnclassifiedMembers nodes under a class.
		/// </summary>
		private ClassExplorerTreeNode FindNode(TreeNode from, ClassExplorerTreeNode.ClassExplorerTreeNodeType type, bool bRecurs)
		{
			TreeNode node = null;
			if (from == null)
				node = classExplorer.Nodes.Count > 0 ? classExplorer.Nodes[0] : null;
			else
				node = from.FirstNode;

			while (node != null)
			{
				// Match with node type
				if (((ClassExplorerTreeNode)node).getNodeType() == type)
					return (ClassExplorerTreeNode)node;

				if (bRecurs && node.Nodes.Count > 0)
				{	// Find in childs
					ClassExplorerTreeNode found = FindNode(node, type, bRecurs);
					if (found != null)
						return found;
				}
				node = node.NextNode;
			}
			return null;
		}

		/// <summary>
		/// With grouping on, members are grandchildren of the class node, so both levels are
		/// scanned. Without grouping, only direct children are compared. Both return the first
		/// exact label match, or null.
		/// </summary>
		private ClassExplorerTreeNode FindMethodNodeInClassNode(TreeNode from, string signature)
		{
			if (bCategoryDisplay)
			{
				// find in categories childs
				for (int i = 0; i < from.Nodes.Count; i++)
				{
					TreeNode node = from.Nodes[i];
					for (int j = 0; j < node.Nodes.Count; j++)
					{
						if (node.Nodes[j].Text == signature)
							return (ClassExplorerTreeNode)node.Nodes[j];
					}
				}
				return null;
			}
			else
				return FindNode(from, signature, false);
		}
	
		/// <summary>
		/// This collects every function node in the subtree whose label equals signature. It
		/// descends only into non-function nodes and keeps tree order, which the root-class
		/// highlighting in UpdateClassExec relies on.
		/// </summary>
		private ArrayList FindMethodNodes(TreeNode from, string signature)
		{
			ArrayList nodesList = new ArrayList();

			ClassExplorerTreeNode node = null;
			if (from == null)
				node = (ClassExplorerTreeNode)(classExplorer.Nodes.Count > 0 ? classExplorer.Nodes[0] : null);
			else
				node = (ClassExplorerTreeNode)from.FirstNode;

			while (node != null)
			{
				// Match with node name
				if (node.getCodeElementKind() == vsCMElement.vsCMElementFunction)
				{
					if (node.Text == signature)
						nodesList.Add(node);
				}
				else
				{
					if (node.Nodes.Count > 0)
						nodesList.AddRange(FindMethodNodes(node, signature));
				}
				node = (ClassExplorerTreeNode)node.NextNode;
			}
			return nodesList;
		}

		/// <summary>
		/// This collects class and base nodes whose class has the same name and file as codeClass.
		/// The subtree of a matched node is not searched further, but unmatched class nodes are
		/// searched so that expanded bases are reached.
		/// </summary>
		private ArrayList FindClassNodes(TreeNode from, VCCodeClass codeClass)
		{
			ArrayList nodesList = new ArrayList();

			ClassExplorerTreeNode node = null;
			if (from == null)
				node = (ClassExplorerTreeNode)(classExplorer.Nodes.Count > 0 ? classExplorer.Nodes[0] : null);
			else
				node = (ClassExplorerTreeNode)from.FirstNode;

			while (node != null)
			{
				// Match with node name
				if (node.getCodeElementKind() == vsCMElement.vsCMElementClass || 
					node.getCodeElementKind() == vsCMElement.vsCMElementVCBase)
				{
					VCCodeClass nodeCodeClass = ((VCCodeClass)node.getCodeElement());
					if (nodeCodeClass.Name == codeClass.Name && nodeCodeClass.File == codeClass.File)
						nodesList.Add(node);
					else
						nodesList.AddRange(FindClassNodes(node, codeClass));
				}
				else
				{
					if (node.Nodes.Count > 0)
						nodesList.AddRange(FindClassNodes(node, codeClass));

				}
				node = (ClassExplorerTreeNode)node.NextNode;
			}

			return nodesList;
		}

		private void LaunchWizard(string path, object parent)
		{
			// get the name of the project containing the parent, that's the project we're going to run the wizard on
			EnvDTE.Project proj;
			string element;

			// The parent is either a project's code model (from the project menu, with an empty
			// element name) or a VC code element whose project and name are used.
			VCCodeModel codemodel = parent as VCCodeModel;
			if (codemodel != null)
			{
				proj = codemodel.Parent;
				element = "";
			}
			else
			{
				VCCodeElement e = parent as VCCodeElement;
				proj = e.Project;
				element = e.Name;
			}

			// set up our params
			object[] contextParams = new object[7];
			contextParams[0] = Constants.vsWizardAddItem;	// Guid of the wizard type
			contextParams[1] = proj.Name;
			contextParams[2] = parent;
			string projectName = proj.FullName;
			// The folder keeps everything before the last backslash and drops the backslash.
			// "C:\s\p\p.vcproj" gives "C:\s\p".
			contextParams[3] = projectName.Substring(0,projectName.LastIndexOf("\\"));
			contextParams[4] = element;
			string theSolutionFilename = mDte.Solution.FullName;
			contextParams[5] = theSolutionFilename.Substring(0,theSolutionFilename.LastIndexOf("\\"));
			contextParams[6] = VSPath();
			
			// and away we go!
			try
			{
				// The wizard path from the menu XML is relative to the product folder returned by
				// VSPath.
				mDte.LaunchWizard(VSPath() + path, ref contextParams);
			}
			catch
			{
				System.Diagnostics.Trace.WriteLine("Exception: LaunchWizard");
			}
		}

		// Determine corresponding VSPath from registry
		private string VSPath()
		{
			// This reads ProductDir from the registry. On any failure it returns an empty string,
			// and the wizard path is then used unchanged.
			string vsPath = "";
			try
			{
				RegistryKey theKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\7.0\\Setup\\VS");
				vsPath = Convert.ToString(theKey.GetValue("ProductDir"));
				theKey.Close();
			}
			catch
			{
				vsPath = "";
				System.Diagnostics.Trace.WriteLine("Exception: VSPath");
			}
			return vsPath;
		}
		#endregion

		#region Buttons Handler
		private void categorySwitch_CheckedChanged(object sender, System.EventArgs e)
		{
			// The flag is toggled instead of being read from Checked. It stays in step with the
			// checkbox only because InitializeComponent sets Checked from it before attaching this
			// handler.
			bCategoryDisplay = !bCategoryDisplay;

			// Save user configuration
			ConfigItemsLib.ConfigItems configItems = new ConfigItemsLib.ConfigItems();
			configItems.SetConfigItem("Autodesk/Wizards/ObjectARX/ClassExplorer/CategorizeMembers", "", bCategoryDisplay.ToString());

			// The tree is rebuilt because its shape depends on the flag; nodes built in the old
			// layout would break the walks that branch on bCategoryDisplay.
			PopulateSolution();
		}

		private void refreshControlButton_Click(object sender, System.EventArgs e)
		{
			// A manual refresh discards the whole tree and rebuilds it from the solution after the
			// usual delay.
			PopulateSolution();
		}
		#endregion
	}
}
