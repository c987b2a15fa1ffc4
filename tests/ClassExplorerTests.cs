/*
 * The class explorer on the sample's code model, its tree, its "Group by Type" view, the
 * base methods the root class overrides, and the overrides it writes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ArxAddInWiz7;
using ConfigItemsLib;
using EnvDTE;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Shows a ClassExplorerCtrl on a form over the sample solution and checks its tree as the code
	/// model changes. Explore resets the settings document, sets CategorizeMembers, loads the
	/// explorer, and waits for the project nodes and the first project's classes to finish loading.
	/// Open expands a node and waits for its Loading placeholder to go away. The tests compare node
	/// texts, image indexes, and the red colour that marks overridden base methods. They also
	/// remove files and projects, and write overrides into MyEntity.h and MyEntity.cpp.
	/// </summary>
	[Collection("Settings")]
	public class ClassExplorerTests
	{
		/// <summary>
		/// Expands the child whose text starts so, and waits for its children.
		/// </summary>
		private static TreeNode Open(TreeNode oParent, string sText)
		{
			// Matches by prefix and takes the first hit. The wait ends when the node has no
			// children or its first child no longer reads Loading.
			TreeNode oNode = oParent.Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith(sText));
			oNode.Expand();
			Assert.True(Ide.WaitFor(() => oNode.Nodes.Count == 0 || !oNode.Nodes[0].Text.StartsWith("Loading")));
			return oNode;
		}

		private static TreeNode Child(TreeNode oParent, string sText)
		{
			// Matches by prefix like Open but neither expands nor waits, so it suits nodes whose
			// children are already filled.
			return oParent.Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith(sText));
		}

		/// <summary>
		/// The class explorer, shown, on the sample's ArxProject.
		/// </summary>
		private static TreeNode Explore(Ide oIde, bool bGrouped, out ClassExplorerCtrl oExplorer)
		{
			oIde.OpenSample();
			// The cached settings document is dropped so the CategorizeMembers value written next
			// is the one the control reads.
			Ide.DropSettingsDocument();
			new ConfigItems().SetConfigItem("Autodesk/Wizards/ObjectARX/ClassExplorer/CategorizeMembers", "", bGrouped.ToString());
			oExplorer = new ClassExplorerCtrl { Dock = DockStyle.Fill };
			Form oForm = new Form { Size = new Size(400, 600) };
			oForm.Controls.Add(oExplorer);
			oForm.Show();
			oExplorer.LoadClassExplorer(oIde.Dte.As<_DTE>(), VisualStudio.Dte.ToWindows(Path.Combine(Environment.CurrentDirectory, "ArxAddInWiz7UI.dll")));
			TreeView oTree = oExplorer.Controls.OfType<TreeView>().Single();
			// The Docs project gets no node, so exactly three project nodes are expected. The
			// first project's classes must also be loaded before the tests read them.
			Assert.True(Ide.WaitFor(() => oTree.Nodes.Count == 3 && oTree.Nodes[0].Nodes.Count > 0 && !oTree.Nodes[0].Nodes[0].Text.StartsWith("Loading")));
			Assert.Equal(new[] { "ArxProject", "DbxProject", "ArxTools" }, oTree.Nodes.Cast<TreeNode>().Select(n => n.Text));
			return oTree.Nodes[0];
		}

		[Fact]
		public void TreeShowsClassesBasesAndOverrides()
		{
			using (Ide oIde = new Ide())
			{
				ClassExplorerCtrl oExplorer;
				TreeNode oProject = Explore(oIde, false, out oExplorer);
				Assert.Equal(new[] { "CArxProjectApp", "CMyEntity" }, oProject.Nodes.Cast<TreeNode>().Select(n => n.Text));

				TreeNode oEntity = Open(oProject, "CMyEntity");
				Assert.Equal("Base classes", oEntity.Nodes[0].Text);
				// Image indexes tell an ACRX macro, a constructor and a method apart.
				Assert.Equal(ClassExplorerCtrl.acrxMacroIndex, Child(oEntity, "ACRX_DECLARE_MEMBERS").ImageIndex);
				Assert.Equal(ClassExplorerCtrl.constructorIndex, Child(oEntity, "CMyEntity()").ImageIndex);
				Assert.Equal(ClassExplorerCtrl.methodIndex + 3, Child(oEntity, "Adesk::Boolean worldDraw(AcGiWorldDraw*)").ImageIndex);

				TreeNode oBase = Open(Open(oEntity, "Base classes"), "AcDbEntity");
				// Red marks a base method that CMyEntity overrides. viewportDraw is not overridden
				// yet.
				Assert.Equal(Color.Red, Child(oBase, "Adesk::Boolean worldDraw").ForeColor);
				Assert.NotEqual(Color.Red, Child(oBase, "void viewportDraw").ForeColor);
				TreeNode oObject = Open(Open(oBase, "Base classes"), "AcDbObject");
				// Overrides are marked two levels up as well, on AcDbObject's dwgInFields.
				Assert.Equal(Color.Red, Child(oObject, "Acad::ErrorStatus dwgInFields").ForeColor);
				Assert.Equal(ClassExplorerCtrl.methodIndex + 6, Child(oObject, "int objectCount()").ImageIndex);
				oExplorer.Dispose();
			}
		}

		[Fact]
		public void RemovedClassLeavesTheTree()
		{
			using (Ide oIde = new Ide())
			{
				ClassExplorerCtrl oExplorer;
				TreeNode oProject = Explore(oIde, false, out oExplorer);
				// Removing the header's project item drops CMyEntity from the tree without any
				// further call on the explorer.
				oIde.Dte.SolutionModel.ProjectNamed("ArxProject").Files.First(f => f.Buffer.FilePath.EndsWith("MyEntity.h")).Item.Remove();
				Assert.Equal(new[] { "CArxProjectApp" }, oProject.Nodes.Cast<TreeNode>().Select(n => n.Text));
				oExplorer.Dispose();
			}
		}

		[Fact]
		public void ScrolledTreeFollowsTheFiles()
		{
			using (Ide oIde = new Ide())
			{
				ClassExplorerCtrl oExplorer;
				TreeNode oProject = Explore(oIde, false, out oExplorer);
				TreeNode oEntity = Open(oProject, "CMyEntity");
				oExplorer.FindForm().Height = 150;
				// The form is shrunk and the tree scrolled so the project node is not on top. The
				// updates below must still reach the right nodes.
				oProject.TreeView.TopNode = oProject.TreeView.Nodes[2];
				Assert.NotSame(oProject, oProject.TreeView.TopNode);

				VisualStudio.SourceFile oHeader = oIde.Dte.SolutionModel.ProjectNamed("ArxProject").Files.First(f => f.Buffer.FilePath.EndsWith("MyEntity.h"));
				oHeader.Buffer.SetText(oHeader.Buffer.Text.Replace("public:", "public:\n\tvirtual void extra () ;"));
				// Saving the document is what triggers the refresh. WaitFor allows for the new
				// method arriving later.
				oIde.Dte.OpenDocument(oHeader).Save(null);
				Assert.True(Ide.WaitFor(() => oEntity.Nodes.Cast<TreeNode>().Any(n => n.Text.StartsWith("void extra"))));

				oHeader.Item.Remove();
				Assert.Equal(new[] { "CArxProjectApp" }, oProject.Nodes.Cast<TreeNode>().Select(n => n.Text));
				oExplorer.Dispose();
			}
		}

		[Fact]
		public void NodelessEventsAndAnEmptyTreeLeaveItAsItIs()
		{
			using (Ide oIde = new Ide())
			{
				ClassExplorerCtrl oExplorer;
				TreeView oTree = Explore(oIde, false, out oExplorer).TreeView;
				StringWriter oTrace = new StringWriter();
				TextWriterTraceListener oListener = new TextWriterTraceListener(oTrace);
				Trace.Listeners.Add(oListener);
				try
				{
					// The Docs project has no node
					VisualStudio.ProjectModel oDocs = oIde.Dte.SolutionModel.ProjectNamed("Docs");
					// Removing a file, renaming the project and removing it all raise events for a
					// project with no node. The trace listener collects anything written while
					// these events are handled.
					oDocs.Files[0].Item.Remove();
					oDocs.Name = "Manuals";
					oIde.Dte.SolutionModel.Remove(oDocs);
				}
				finally
				{
					Trace.Listeners.Remove(oListener);
				}
				Assert.DoesNotContain("Exception", oTrace.ToString());
				Assert.Equal(3, oTree.Nodes.Count);

				// A right-click once the solution is closed
				oIde.Dte.SolutionModel.Close();
				// Closing the solution empties the tree. OnPopup is invoked by reflection, and
				// with no node to act on the menu stays empty.
				Assert.Equal(0, oTree.Nodes.Count);
				typeof(ContextMenu).GetMethod("OnPopup", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(oTree.ContextMenu, new object[] { EventArgs.Empty });
				Assert.Equal(0, oTree.ContextMenu.MenuItems.Count);
				oExplorer.Dispose();
			}
		}

		[Fact]
		public void GroupedMembersGoUnderTheirCategories()
		{
			using (Ide oIde = new Ide())
			{
				ClassExplorerCtrl oExplorer;
				TreeNode oEntity = Open(Explore(oIde, true, out oExplorer), "CMyEntity");
				// With CategorizeMembers true, members sit under category nodes in this order,
				// after Base classes.
				Assert.Equal(new[] { "Base classes", "Graphics", "Grips and object snaps", "Geometry", "Filing", "Unclassified methods" },
					oEntity.Nodes.Cast<TreeNode>().Select(n => n.Text));
				Assert.NotNull(Child(Child(oEntity, "Graphics"), "Adesk::Boolean worldDraw"));
				// Filing holds exactly two of CMyEntity's methods.
				Assert.Equal(2, Child(oEntity, "Filing").Nodes.Count);
				Assert.NotNull(Child(Child(oEntity, "Unclassified methods"), "CMyEntity()"));

				// A base class takes the categories of its own entry
				TreeNode oBase = Open(Open(oEntity, "Base classes"), "AcDbEntity");
				Assert.NotNull(Child(Child(oBase, "Graphics"), "void viewportDraw"));
				oExplorer.Dispose();
			}
		}

		[Fact]
		public void ImplementedMethodsForwardToTheBase()
		{
			using (Ide oIde = new Ide())
			{
				ClassExplorerCtrl oExplorer;
				TreeNode oEntity = Open(Explore(oIde, false, out oExplorer), "CMyEntity");
				TreeNode oBase = Open(Open(oEntity, "Base classes"), "AcDbEntity");
				TreeNode oObject = Open(Open(oBase, "Base classes"), "AcDbObject");

				// Each call writes a declaration into MyEntity.h and a body into MyEntity.cpp that
				// calls the base. erased comes from AcDbObject but is forwarded to AcDbEntity, the
				// direct base.
				oExplorer.ImplementMethodToClass(Child(oBase, "void viewportDraw"));
				oExplorer.ImplementMethodToClass(Child(oBase, "Acad::ErrorStatus transformBy"));
				oExplorer.ImplementMethodToClass(Child(oObject, "void erased"));
				oExplorer.ImplementMethodToClass(Child(oObject, "int objectCount"));

				string sFolder = Path.Combine(oIde.Folder, "Sample", "ArxProject");
				string sHeader = File.ReadAllText(Path.Combine(sFolder, "MyEntity.h"));
				string sCode = File.ReadAllText(Path.Combine(sFolder, "MyEntity.cpp"));
				Assert.Contains("virtual void viewportDraw (AcGiViewportDraw* mode) ;", sHeader);
				Assert.Contains("void CMyEntity::viewportDraw (AcGiViewportDraw* mode) {\n\tAcDbEntity::viewportDraw (mode) ;\n}", sCode);
				// A method with a result keeps the base call's value in retCode and returns it.
				Assert.Contains("Acad::ErrorStatus CMyEntity::transformBy (const AcGeMatrix3d& xform) {\n\tAcad::ErrorStatus retCode =AcDbEntity::transformBy (xform) ;\n\treturn (retCode) ;\n}", sCode);
				Assert.Contains("void CMyEntity::erased (const AcDbObject* param2, Adesk::Boolean param3) {\n\tAcDbEntity::erased (param2, param3) ;\n}", sCode);
				// Static methods are not overridden
				Assert.DoesNotContain("objectCount", sHeader);
				// The newly implemented viewportDraw now counts as overridden, so its node turns
				// red.
				Assert.Equal(Color.Red, Child(oBase, "void viewportDraw").ForeColor);
				oExplorer.Dispose();
			}
		}
	}
}
