/*
 * The command-macro rules of ArxAddInWiz7: macros are parsed into commands, ADS symbols and
 * groups, and written back from them.
 */
using ArxAddInWiz7;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Tests ArxCmdDefs parsing and the ImplCommandMacro writers without an IDE. TestDefs exposes
	/// ParseDefinition, which returns an ArxCmdData for an ARX command macro, an ArxAdsData for an
	/// ADS symbol or command macro, and null for other lines. Parsed commands are filed into the
	/// groups of the owning ArxCmdDefs. The tests then write the macros back and compare the exact
	/// text, including the order in which the flags come out.
	/// </summary>
	public class ArxCmdsTests
	{
		/// <summary>Opens ArxCmdDefs.ParseDefinition to the tests.</summary>
		private class TestDefs : ArxCmdDefs
		{
			public object Parse(string sText)
			{
				return ParseDefinition(sText);
			}
		}

		[Fact]
		public void CommandMacroWritesFlagsAndLockModes()
		{
			ArxCmdGroup oGroup = new ArxCmdGroup(new ArxCmdDefs());
			oGroup.name = "MyGroup";
			ArxCmdData oCmd = oGroup.AddCommand("MyCmd", "MyLocal");
			// A new command is written as transparent, with no other flags.
			Assert.Equal("ACED_ARXCOMMAND_ENTRY_AUTO(CApp, MyGroup, MyCmd, MyLocal, ACRX_CMD_TRANSPARENT, NULL)", oCmd.ImplCommandMacro("CApp"));

			oCmd.bApplicationContext = true;
			oCmd.bTransparent = false;
			oCmd.lockMode = ArxCmdData.LockingModeEnum.Exclusive_Read;
			oCmd.bRedraw = true;
			oCmd.bNoHistory = true;
			// bTransparent false gives ACRX_CMD_MODAL, and Exclusive_Read writes both lock flags.
			// Flags come out in a fixed order: session, mode, lock, then the rest.
			Assert.Equal("ACED_ARXCOMMAND_ENTRY_AUTO(CApp, MyGroup, MyCmd, MyLocal, ACRX_CMD_SESSION | ACRX_CMD_MODAL | ACRX_CMD_DOCREADLOCK | ACRX_CMD_DOCEXCLUSIVELOCK | ACRX_CMD_REDRAW | ACRX_CMD_NOHISTORY, NULL)",
				oCmd.ImplCommandMacro("CApp"));

			oCmd.lockMode = ArxCmdData.LockingModeEnum.Shared_Read;
			Assert.Contains("ACRX_CMD_MODAL | ACRX_CMD_DOCREADLOCK | ACRX_CMD_REDRAW", oCmd.ImplCommandMacro("CApp"));
			oCmd.lockMode = ArxCmdData.LockingModeEnum.Exclusive_Write;
			Assert.Contains("ACRX_CMD_MODAL | ACRX_CMD_DOCEXCLUSIVELOCK | ACRX_CMD_REDRAW", oCmd.ImplCommandMacro("CApp"));
		}

		[Fact]
		public void CommandMacroIsParsedIntoItsGroup()
		{
			TestDefs oDefs = new TestDefs();
			string sMacro = "ACED_ARXCOMMAND_ENTRY_AUTO(CApp, Grp, Cmd, CmdLoc, ACRX_CMD_MODAL | ACRX_CMD_DOCEXCLUSIVELOCK | ACRX_CMD_DOCREADLOCK | ACRX_CMD_USEPICKSET, NULL)";
			// Surrounding spaces are trimmed, and DOCEXCLUSIVELOCK together with DOCREADLOCK reads
			// as Exclusive_Read.
			ArxCmdData oCmd = (ArxCmdData)oDefs.Parse("  " + sMacro + "  ");

			Assert.Equal("Grp", oCmd.group.name);
			Assert.Equal("Cmd", oCmd.orgInternationalName);
			Assert.Equal("CmdLoc", oCmd.localizedName);
			Assert.False(oCmd.bTransparent);
			Assert.True(oCmd.bUsePickSet);
			Assert.False(oCmd.bRedraw);
			Assert.Equal(ArxCmdData.LockingModeEnum.Exclusive_Read, oCmd.lockMode);
			Assert.Equal("NULL", oCmd.uiContext);
			Assert.Equal(ArxCmdData.CommandState.Normal, oCmd.cmdState);

			// The same command again is not added twice; another one joins the same group
			Assert.Same(oCmd, oDefs.Parse(sMacro));
			oDefs.Parse("ACED_ARXCOMMAND_ENTRY_AUTO(CApp, Grp, Other, OtherLoc, ACRX_CMD_TRANSPARENT, NULL)");
			Assert.Single(oDefs.arxCommandGroups);
			Assert.Equal(2, oDefs.FindGroup("Grp").commands.Count);

			// The flags come back in the writer's fixed order, not the order of the parsed text:
			// DOCREADLOCK now comes before DOCEXCLUSIVELOCK.
			Assert.Equal("ACED_ARXCOMMAND_ENTRY_AUTO(CApp, Grp, Cmd, CmdLoc, ACRX_CMD_MODAL | ACRX_CMD_DOCREADLOCK | ACRX_CMD_DOCEXCLUSIVELOCK | ACRX_CMD_USEPICKSET, NULL)",
				oCmd.ImplCommandMacro("CApp"));
			Assert.Null(oDefs.Parse("IMPLEMENT_ARX_ENTRYPOINT(CApp)"));
		}

		[Fact]
		public void AdsMacroIsParsedAndWrittenBack()
		{
			TestDefs oDefs = new TestDefs();
			ArxAdsData oSymbol = (ArxAdsData)oDefs.Parse("ACED_ADSSYMBOL_ENTRY_AUTO(CApp, MyFunc, true)");
			// Symbol names are lower-cased on parsing, so MyFunc becomes myfunc.
			Assert.Equal("myfunc", oSymbol.orgSymbolName);
			Assert.False(oSymbol.bCommandType);
			Assert.True(oSymbol.bRegFuncCmd);
			Assert.Equal("ACED_ADSSYMBOL_ENTRY_AUTO(CApp, myfunc, true)", oSymbol.ImplCommandMacro("CApp"));

			ArxAdsData oCommand = (ArxAdsData)oDefs.Parse("ACED_ADSCOMMAND_ENTRY_AUTO(CApp, DoIt, TRUE)");
			Assert.True(oCommand.bCommandType);
			Assert.False(oCommand.bRegFuncCmd);
			// The TRUE argument of an ADSCOMMAND macro is not kept in bRegFuncCmd, so the macro is
			// written back with false.
			Assert.Equal("ACED_ADSCOMMAND_ENTRY_AUTO(CApp, doit, false)", oCommand.ImplCommandMacro("CApp"));
			Assert.Same(oCommand, oDefs.FindAdsSymbol("doit"));
		}
	}
}
