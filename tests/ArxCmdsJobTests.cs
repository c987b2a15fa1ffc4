/*
 * The command macros of a wizard-made project are read from acrxEntryPoint.cpp through the
 * IDE stand-in's code model, changed as the commands editor changes them, and written back.
 */
using System;
using System.IO;
using System.Linq;
using ArxAddInWiz7;
using EnvDTE;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Runs ArxCmds end to end on the sample solution, with TestArxCmds calling the protected
	/// ReadCommands and WriteCommands. Each test reads the selected projects' definitions, changes
	/// them directly or through the commands dialog, writes them, and checks the text of
	/// acrxEntryPoint.cpp on disk. Every direct edit is paired with the cmdState flag that tells
	/// the writer what changed. The cases cover renames, lock modes, new and deleted commands and
	/// symbols, duplicated rows, the last macro in a file, several selected projects at once, and a
	/// project without the entry-point macro.
	/// </summary>
	[Collection("Settings")]
	public class ArxCmdsJobTests
	{
		/// <summary>Opens ArxCmds' reading and writing to the tests.</summary>
		private class TestArxCmds : ArxCmds
		{
			public TestArxCmds(_DTE oDte) : base(oDte) { }
			/// <summary>
			/// Returns the first non-null entry of projectsDefs. It is null when there are no
			/// entries or all of them are null.
			/// </summary>
			public ArxCmdDefs Read() { ReadCommands(); return projectsDefs.Cast<ArxCmdDefs>().FirstOrDefault(d => d != null); }
			public ArxCmdDefs[] Defs { get { return projectsDefs.Cast<ArxCmdDefs>().ToArray(); } }
			public void Write() { WriteCommands(); }
		}

		[Fact]
		public void EditedCommandsAreWrittenToTheEntryPoint()
		{
			using (Ide oIde = new Ide())
			{
				oIde.OpenSample();
				oIde.Select("ArxProject");
				TestArxCmds oCmds = new TestArxCmds(oIde.Dte.As<_DTE>());
				ArxCmdDefs oDefs = oCmds.Read();
				// appClassName is what the written macros use as their first argument, as
				// CArxProjectApp in the assertions below.
				Assert.Equal("CArxProjectApp", oDefs.appClassName);

				ArxCmdGroup oGroup = oDefs.FindGroup("AdskSample");
				ArxCmdData oDraw = oGroup.FindCommand("DrawCircle");
				oDraw.internationalName = "DrawDisc";
				oDraw.cmdState |= ArxCmdData.CommandState.Renamed;
				ArxCmdData oList = oGroup.FindCommand("ListEntities");
				oList.lockMode = ArxCmdData.LockingModeEnum.Exclusive_Write;
				oList.cmdState |= ArxCmdData.CommandState.Modified;
				// AddCommand takes the international name first, then the localized one. The New
				// state makes the writer add a macro together with an empty handler.
				ArxCmdData oNew = oGroup.AddCommand("_MyCommand1", "MyCommand1");
				oNew.cmdState = ArxCmdData.CommandState.New;
				ArxAdsData oArea = oDefs.FindAdsSymbol("circlearea");
				// With Deleted set, the macro is removed but ads_circlearea stays in the file.
				oArea.cmdState |= ArxAdsData.CommandState.Deleted;
				ArxAdsData oSymbol = new ArxAdsData(oDefs);
				oSymbol.symbolName = "mysymbol1";
				oSymbol.cmdState = ArxAdsData.CommandState.New;
				oDefs.adsSymbols.Add(oSymbol);

				oCmds.Write();

				string sText = File.ReadAllText(Path.Combine(oIde.Folder, "Sample", "ArxProject", "acrxEntryPoint.cpp"));
				// The rename changes only the international name in the macro. DrawCircleLocal and
				// the flags stay as they were read.
				Assert.Contains("\nACED_ARXCOMMAND_ENTRY_AUTO(CArxProjectApp, AdskSample, DrawDisc, DrawCircleLocal, ACRX_CMD_TRANSPARENT, NULL)\n", sText);
				// The handler's comment and name are built from the group and the new command
				// name.
				Assert.Contains("//----- AdskSample.DrawDisc command\n\tstatic void AdskSampleDrawDisc(void)", sText);
				// Exclusive_Write adds ACRX_CMD_DOCEXCLUSIVELOCK and keeps the other flags.
				Assert.Contains("ACED_ARXCOMMAND_ENTRY_AUTO(CArxProjectApp, AdskSample, ListEntities, ListEntitiesLocal, ACRX_CMD_MODAL | ACRX_CMD_DOCEXCLUSIVELOCK | ACRX_CMD_USEPICKSET | ACRX_CMD_REDRAW, NULL)", sText);
				Assert.DoesNotContain("ACED_ADSSYMBOL_ENTRY_AUTO(CArxProjectApp, circlearea", sText);
				Assert.Contains("static int ads_circlearea(void)", sText);
				Assert.Contains("ACED_ARXCOMMAND_ENTRY_AUTO(CArxProjectApp, AdskSample, _MyCommand1, MyCommand1, ACRX_CMD_TRANSPARENT, NULL)", sText);
				Assert.Contains("//----- AdskSample._MyCommand1 command (do not rename)\n\tstatic void AdskSample_MyCommand1 () {\n// Add your code for command AdskSample._MyCommand1 here\n\t}", sText);
				Assert.Contains("ACED_ADSSYMBOL_ENTRY_AUTO(CArxProjectApp, mysymbol1, false)", sText);
				Assert.Contains("static int ads_mysymbol1 () {", sText);
				// The deleted symbol's handler is left, and the user told so
				Assert.Single(oIde.MessageBoxes);
			}
		}

		[Fact]
		public void DuplicatedRowsAreWrittenWithTheirHandlers()
		{
			using (Ide oIde = new Ide())
			{
				oIde.OpenSample();
				oIde.Select("ArxProject");
				TestArxCmds oCmds = new TestArxCmds(oIde.Dte.As<_DTE>());
				// The dialog gets the very definitions just read, so its save changes the same
				// objects that Write then writes.
				Array defs = new object[] { oCmds.Read() };
				ArxCmdsDlgTests.TestDlg oDlg = new ArxCmdsDlgTests.TestDlg(oIde.Dte.As<_DTE>(), ref defs);
				oDlg.Show();
				oDlg.Row("CommandList", "DrawCircle").Selected = true;
				// Each duplicate handler copies the selected row. The copy is written with a 0
				// suffix on both names and its own handler, as the assertions below show.
				oDlg.Run("CommandList_DuplicateArxCommand");
				oDlg.Row("AdsSymbolList", "circlearea").Selected = true;
				oDlg.Run("AdsSymbolList_DuplicateAdsSymbol");
				oDlg.Save();
				oCmds.Write();

				string sText = File.ReadAllText(Path.Combine(oIde.Folder, "Sample", "ArxProject", "acrxEntryPoint.cpp"));
				Assert.Contains("\nACED_ARXCOMMAND_ENTRY_AUTO(CArxProjectApp, AdskSample, DrawCircle0, DrawCircleLocal0, ", sText);
				Assert.Contains("static void AdskSampleDrawCircle0", sText);
				Assert.Contains("\nACED_ADSSYMBOL_ENTRY_AUTO(CArxProjectApp, circlearea0, false)", sText);
				Assert.Contains("static int ads_circlearea0", sText);
				oDlg.Dispose();
			}
		}

		[Fact]
		public void RewrittenLastMacroKeepsItsLine()
		{
			using (Ide oIde = new Ide())
			{
				oIde.OpenSample();
				// In ArxTools the only macro follows IMPLEMENT_ARX_ENTRYPOINT directly. Rewriting
				// it must keep it on its own line and put the new macro on the next one.
				oIde.Select("ArxTools");
				TestArxCmds oCmds = new TestArxCmds(oIde.Dte.As<_DTE>());
				ArxCmdDefs oDefs = oCmds.Read();
				ArxCmdData oMeasure = oDefs.FindGroup("AdskTools").FindCommand("Measure");
				oMeasure.internationalName = "Gauge";
				oMeasure.cmdState |= ArxCmdData.CommandState.Renamed;
				oDefs.FindGroup("AdskTools").AddCommand("_MyCommand1", "MyCommand1").cmdState = ArxCmdData.CommandState.New;
				oCmds.Write();

				string sText = File.ReadAllText(Path.Combine(oIde.Folder, "Sample", "ArxTools", "acrxEntryPoint.cpp"));
				Assert.Contains("IMPLEMENT_ARX_ENTRYPOINT(CArxToolsApp)\n\nACED_ARXCOMMAND_ENTRY_AUTO(CArxToolsApp, AdskTools, Gauge, MeasureLocal, ACRX_CMD_MODAL, NULL)\nACED_ARXCOMMAND_ENTRY_AUTO(CArxToolsApp, AdskTools, _MyCommand1,", sText);
				// Reading again gives both commands in file order, which shows the rewritten text
				// still parses.
				Assert.Equal(new[] { "Gauge", "_MyCommand1" }, oCmds.Read().FindGroup("AdskTools").commands.Cast<ArxCmdData>().Select(c => c.internationalName));
			}
		}

		[Fact]
		public void EachSelectedProjectIsWrittenWithItsOwnClass()
		{
			using (Ide oIde = new Ide())
			{
				oIde.OpenSample();
				// With both projects selected, projectsDefs holds one entry per project.
				oIde.Dte.SelectProjects(new[] { "ArxProject", "ArxTools" }.Select(oIde.Dte.SolutionModel.ProjectNamed));
				TestArxCmds oCmds = new TestArxCmds(oIde.Dte.As<_DTE>());
				oCmds.Read();
				// The dialog opens while the editor shows a file of no project
				oIde.Dte.OpenDocument(oIde.Dte.SolutionModel.ProjectNamed("ArxProject").Includes[0]);
				Array defs = oCmds.Defs;
				// The dialog is only built and disposed. The write below must still put each
				// project's own app class into its macros.
				new ArxCmdsDlgTests.TestDlg(oIde.Dte.As<_DTE>(), ref defs).Dispose();
				foreach (ArxCmdDefs oDefs in oCmds.Defs)
				{
					// Gives the first command of each project's first group a new localized name.
					ArxCmdData oCmd = ((ArxCmdGroup)oDefs.arxCommandGroups[0]).commands.Cast<ArxCmdData>().First();
					oCmd.localizedName = "Changed";
					oCmd.cmdState |= ArxCmdData.CommandState.Modified;
				}
				oCmds.Write();

				Assert.Contains("(CArxProjectApp, AdskSample, DrawCircle, Changed,", File.ReadAllText(Path.Combine(oIde.Folder, "Sample", "ArxProject", "acrxEntryPoint.cpp")));
				Assert.Contains("(CArxToolsApp, AdskTools, Measure, Changed,", File.ReadAllText(Path.Combine(oIde.Folder, "Sample", "ArxTools", "acrxEntryPoint.cpp")));
			}
		}

		[Fact]
		public void ProjectNotMadeByTheWizardIsLeftOut()
		{
			using (Ide oIde = new Ide())
			{
				oIde.OpenSample();
				VisualStudio.TextBuffer oEntryPoint = oIde.Dte.SolutionModel.ProjectNamed("ArxTools").Files[0].Buffer;
				// Without IMPLEMENT_ARX_ENTRYPOINT the project yields no definitions, so Read
				// returns null and one empty message box is shown.
				oEntryPoint.SetText(oEntryPoint.Text.Replace("IMPLEMENT_ARX_ENTRYPOINT(CArxToolsApp)", ""));
				oIde.Select("ArxTools");
				Assert.Null(new TestArxCmds(oIde.Dte.As<_DTE>()).Read());
				Assert.Equal(new[] { "" }, oIde.MessageBoxes);
			}
		}
	}
}
