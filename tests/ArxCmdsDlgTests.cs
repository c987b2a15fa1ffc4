/*
 * The rules the commands editor rests on: what SaveDataFromControl makes of the rows (the state
 * flags for a regroup, a rename, a change and a deletion), and how the in-place editors of the
 * lists end an edit.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ArxAddInWiz7;
using EnvDTE;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Tests ArxCmdsDlg and ArxCmdsListCtrl directly on their WinForms controls. TestDlg exposes
	/// the dialog's protected save, and reaches its private menu handlers and list fields by
	/// reflection; TestDefs builds definitions from four macros without a project. The first test
	/// edits cells, marks a row deleted by its grey background, and checks the flags that
	/// SaveDataFromControl leaves on the definition objects. The second test drives the in-place
	/// text and check-list editors with key messages and checks what reaches the cell.
	/// </summary>
	[Collection("Settings")]
	public class ArxCmdsDlgTests
	{
		/// <summary>Opens the dialog's lists and its saving to the tests.</summary>
		internal class TestDlg : ArxCmdsDlg
		{
			/// <summary>
			/// OnLoad is called in the constructor so the lists are filled without the form being
			/// shown.
			/// </summary>
			public TestDlg(_DTE oDte, ref Array defs) : base(oDte, ref defs) { OnLoad(EventArgs.Empty); }
			public void Save() { SaveDataFromControl(); }
			/// <summary>Runs a menu command of the dialog on the selected row.</summary>
			public void Run(string sHandler)
			{
				// Looks up the handler on ArxCmdsDlg by name and invokes it with a null sender. It
				// acts on whichever row is already selected.
				typeof(ArxCmdsDlg).GetMethod(sHandler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { null, EventArgs.Empty });
			}
			public ListViewItem Row(string sList, string sText)
			{
				// Reads the private ListView field named sList and returns the one row whose
				// second column holds sText. Single throws if no row or several rows match.
				ListView oList = (ListView)typeof(ArxCmdsDlg).GetField(sList, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
				return oList.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == sText);
			}
		}

		private class TestDefs : ArxCmdDefs
		{
			public TestDefs()
			{
				// projectName is set before parsing. Three commands in group Grp and one ADS
				// symbol give the test a regroup, an edit and a deletion to make.
				projectName = "ArxProject";
				ParseDefinition("ACED_ARXCOMMAND_ENTRY_AUTO(CApp, Grp, Draw, DrawLoc, ACRX_CMD_TRANSPARENT, NULL)");
				ParseDefinition("ACED_ARXCOMMAND_ENTRY_AUTO(CApp, Grp, List, ListLoc, ACRX_CMD_MODAL, NULL)");
				ParseDefinition("ACED_ARXCOMMAND_ENTRY_AUTO(CApp, Grp, Kept, KeptLoc, ACRX_CMD_MODAL, NULL)");
				ParseDefinition("ACED_ADSSYMBOL_ENTRY_AUTO(CApp, area, false)");
			}
		}

		[Fact]
		public void SavedRowsSetTheStateFlags()
		{
			using (Ide oIde = new Ide())
			{
				TestDefs oDefs = new TestDefs();
				// The dialog takes its definitions by ref as an object array, one entry per
				// project.
				Array defs = new object[] { oDefs };
				TestDlg oDlg = new TestDlg(oIde.Dte.As<_DTE>(), ref defs);
				ArxCmdData oDraw = oDefs.FindGroup("Grp").FindCommand("Draw");
				ArxCmdData oList = oDefs.FindGroup("Grp").FindCommand("List");
				ArxCmdData oKept = oDefs.FindGroup("Grp").FindCommand("Kept");

				ListViewItem oRow = oDlg.Row("CommandList", "Draw");
				// A new first column moves Draw to group Other, and a new second column renames it
				// to Paint.
				oRow.Text = "Other";
				oRow.SubItems[1].Text = "Paint";
				oRow = oDlg.Row("CommandList", "List");
				oRow.SubItems[2].Text = "ListLocal";
				// Columns 5 and 6 hold the lock mode text and the flag list, which the save parses
				// back into lockMode and the boolean flags.
				oRow.SubItems[5].Text = "Exclusive Read";
				oRow.SubItems[6].Text = "ACRX_CMD_NOOEM | ACRX_CMD_REDRAW";
				// A row painted RGB 224, 224, 224 is saved as deleted.
				oDlg.Row("CommandList", "Kept").BackColor = Color.FromArgb(224, 224, 224);
				oRow = oDlg.Row("AdsSymbolList", "area");
				// "c:" in the first column of an ADS row marks it as a command, which is why
				// bCommandType is true after the save.
				oRow.Text = "c:";
				oRow.SubItems[1].Text = "surface";
				oDlg.Save();

				// A regroup sets Remapped alongside Renamed, keeps the old group in orgGroup, and
				// removes the command from Grp's list.
				Assert.Equal(ArxCmdData.CommandState.Remapped | ArxCmdData.CommandState.Renamed, oDraw.cmdState);
				Assert.Same(oDefs.FindGroup("Other"), oDraw.group);
				Assert.DoesNotContain(oDraw, oDefs.FindGroup("Grp").commands.Cast<ArxCmdData>());
				Assert.Equal("Grp", oDraw.orgGroup.name);
				Assert.Equal(ArxCmdData.CommandState.Modified, oList.cmdState);
				Assert.Equal(ArxCmdData.LockingModeEnum.Exclusive_Read, oList.lockMode);
				// Only the flags named in column 6 are set, so bUsePickSet comes out false.
				Assert.True(oList.bNoOem && oList.bRedraw && !oList.bUsePickSet);
				Assert.Equal(ArxCmdData.CommandState.Deleted, oKept.cmdState);
				ArxAdsData oArea = oDefs.FindAdsSymbol("surface");
				Assert.Equal(ArxAdsData.CommandState.Modified | ArxAdsData.CommandState.Renamed, oArea.cmdState);
				Assert.True(oArea.bCommandType);

				// Undeleting clears the flag; a row left as it was keeps its state
				oDlg.Row("CommandList", "Kept").BackColor = Color.White;
				oDlg.Save();
				Assert.Equal(ArxCmdData.CommandState.Normal, oKept.cmdState);
				Assert.Equal(ArxCmdData.CommandState.Modified, oList.cmdState);
				oDlg.Dispose();
			}
		}

		/// <summary>
		/// Builds a WM_KEYDOWN message (0x0100) for the editor's handle and passes it to
		/// PreProcessMessage, which Enter and Escape go through before the control sees them. True
		/// means the editor took the key.
		/// </summary>
		private static bool Key(Control oEditor, Keys eKey)
		{
			Message oMessage = Message.Create(oEditor.Handle, 0x0100, (IntPtr)eKey, IntPtr.Zero);
			return oEditor.PreProcessMessage(ref oMessage);
		}

		[Fact]
		public void EditorsCommitOnEnterAndDropOnEscape()
		{
			Form oForm = new Form();
			ArxCmdsListCtrl oList = new ArxCmdsListCtrl { View = View.Details, Dock = DockStyle.Fill };
			oList.Columns.Add("Name", 100);
			oList.Columns.Add("Flags", 200);
			oList.Items.Add("Draw").SubItems.Add("ACRX_CMD_REDRAW");
			// Column 0 is edited in a text box of at most four case-insensitive characters. Column
			// 1 uses a check list whose entries carry their flag in brackets.
			oList.colsDef = new[] {
				new ArxCmdsListCtrlDef { colIndex = 0, colType = ArxCmdsListCtrlDef.ColumnType.Editbox, lengthLimit = 4, bCaseSensitive = false },
				new ArxCmdsListCtrlDef { colIndex = 1, colType = ArxCmdsListCtrlDef.ColumnType.Checklistbox,
					colValues = new[] { "Redraw [ACRX_CMD_REDRAW]", "Pick first [ACRX_CMD_USEPICKSET]", "No OEM [ACRX_CMD_NOOEM]" } } };
			oForm.Controls.Add(oList);
			oForm.Show();
			ListViewItem oItem = oList.Items[0];

			oList.EditCell(oItem, 0);
			TextBox oText = oList.Controls.OfType<ArxCmdsTextBoxCtrl>().Single();
			Assert.Equal(4, oText.MaxLength);
			// bCaseSensitive false shows up as lower-case casing on the text box.
			Assert.Equal(CharacterCasing.Lower, oText.CharacterCasing);
			oText.Text = "Gone";
			Assert.True(Key(oText, Keys.Escape));
			// DoEvents lets queued messages run, so the edit has ended before the item is read.
			Application.DoEvents();
			// Escape drops the typed text, so the cell still reads Draw.
			Assert.Equal("Draw", oItem.Text);

			oList.EditCell(oItem, 0);
			oText.Text = "circ";
			Assert.True(Key(oText, Keys.Enter));
			Application.DoEvents();
			Assert.Equal("circ", oItem.Text);

			oList.EditCell(oItem, 1);
			CheckedListBox oChecks = oList.Controls.OfType<ArxCmdsCheckListBoxCtrl>().Single();
			// Only Redraw starts checked, because its bracketed flag is already in the cell.
			Assert.Equal(new[] { 0 }, oChecks.CheckedIndices.Cast<int>());
			oChecks.SetItemChecked(2, true);
			Assert.True(Key(oChecks, Keys.Enter));
			Application.DoEvents();
			// Enter writes the checked flags in list order, joined by " | ".
			Assert.Equal("ACRX_CMD_REDRAW | ACRX_CMD_NOOEM", oItem.SubItems[1].Text);
			oForm.Dispose();
		}
	}
}
