/*
 * Each add-in, loaded by the IDE's stand-in as at a first start, makes its toolbar and its
 * commands, and answers QueryStatus for them.
 */
using System.IO;
using System.Linq;
using System.Xml;
using EnvDTE;
using VisualStudio;
using Xunit;

namespace Tests
{
	/// <summary>
	/// xUnit does not run tests of one collection in parallel, so tests in "Settings" that load
	/// add-ins and write their files under installs do not overlap.
	/// </summary>
	[Collection("Settings")]
	public class AddInLoadTests
	{
		/// <summary>
		/// A command that can be run now must report both flags; the CodeFinder check compares
		/// against Supported alone.
		/// </summary>
		private const vsCommandStatus Enabled = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;

		[Fact]
		public void DebugAttachMakesItsToolbarAndRestoresItsState()
		{
			using (Ide oIde = new Ide())
			{
				oIde.OpenSample();
				AddInHost oAddIn = oIde.LoadDebugAttach();
				oAddIn.StartupComplete();

				CommandBarModel oBar = oIde.Dte.CommandBarsModel.Bars.Single(b => b.Name == "ObjectARX DebugAttach");
				ButtonModel oButton = oBar.Controls.Single();
				Assert.Equal("DebugAttach", oButton.Caption);
				Assert.Equal(Enabled, oIde.Dte.CommandsModel.Named("DebugAttach.Connect.DebugAttach").Status);
				// The setup connection saved the state, listener off, which the start restores
				Assert.StartsWith("Status: Disabled", oButton.TooltipText);
				Assert.Equal(1, oIde.Dte.Events.SelectionEvents.HandlerCount("OnChange"));

				// The moved position has to reach debugattach.xml through Shutdown, which both
				// saves the toolbar's Left and removes the bar from the IDE.
				oBar.Left = 120;
				oAddIn.Shutdown();
				XmlDocument oXml = new XmlDocument();
				oXml.Load(Path.Combine("installs", "DebugAttach", "debugattach.xml"));
				Assert.Equal("120", ((XmlElement)oXml.SelectSingleNode("/DebugAttach/DebugAttachLocation")).GetAttribute("Left"));
				Assert.DoesNotContain(oIde.Dte.CommandBarsModel.Bars, b => b.Name == "ObjectARX DebugAttach");
			}
		}

		[Fact]
		public void ArxAddInWiz7MakesItsToolbar()
		{
			using (Ide oIde = new Ide())
			{
				oIde.OpenSample();
				AddInHost oAddIn = oIde.LoadArxAddInWiz7();

				CommandBarModel oBar = oIde.Dte.CommandBarsModel.Bars.Single(b => b.Name == "ObjectARX AddIn");
				// The expected names are in the bar's button order, each with the add-in's command
				// prefix removed, so the sixth button, index 5, belongs to ArxHelp.
				Assert.Equal(new[] { "ArxCmds", "QuamelioClassExplorer", "CodeGallery", "CodeFinder", "LiveUpdate", "ArxHelp", "Config", "AboutBox" },
					oBar.Controls.Select(b => b.Command.Name.Substring("ArxAddInWiz7.Connect.".Length)));
				Assert.Equal("ARX Help...", oBar.Controls[5].Caption);
				Assert.Equal(Enabled, oIde.Dte.CommandsModel.Named("ArxAddInWiz7.Connect.ArxCmds").Status);
				// CodeFinder is offered but not enabled with the sample solution open, so its
				// status lacks the Enabled flag.
				Assert.Equal(vsCommandStatus.vsCommandStatusSupported, oIde.Dte.CommandsModel.Named("ArxAddInWiz7.Connect.CodeFinder").Status);
				oAddIn.Shutdown();
			}
		}
	}
}
