/*
 * DebugAttach's toggle, ninching, debug start, stop and exit, run through the IDE stand-in's
 * commands on the sample solution, then the error branches of a debug start.
 */
using System.IO;
using System.Linq;
using EnvDTE;
using VisualStudio;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Tests in one xUnit collection run one at a time, so these never overlap ConfigItemsTests,
	/// which also sets the AppData key under Shell Folders and the shared settings document.
	/// </summary>
	[Collection("Settings")]
	public class DebugAttachTests
	{
		/// <summary>
		/// Running this command flips the add-in's listener; the tooltip of its button shows the
		/// result.
		/// </summary>
		private const string Toggle = "DebugAttach.Connect.DebugAttach";
		/// <summary>
		/// The output pane the add-in writes its warnings and progress to.
		/// </summary>
		private const string Pane = "DebugAttach Addin";

		private static string Tooltip(Ide oIde)
		{
			// Single throws unless the add-in's bar exists once and holds exactly one control,
			// whose tooltip starts with the listener status.
			return oIde.Dte.CommandBarsModel.Bars.Single(b => b.Name == "ObjectARX DebugAttach").Controls.Single().TooltipText;
		}

		/// <summary>
		/// The sample with DebugAttach loaded, the ARX project selected and the listener on.
		/// </summary>
		private static Ide Started(params string[] arxConfiguration)
		{
			Ide oIde = new Ide();
			oIde.OpenSample(arxConfiguration);
			// The add-in is told startup is complete before any project is selected or command
			// run.
			oIde.LoadDebugAttach().StartupComplete();
			oIde.Select("ArxProject");
			// Checked in ButtonTogglesTheListener: after this one run the tooltip reads Enabled,
			// so each test starts with the listener on.
			oIde.Run(Toggle);
			return oIde;
		}

		[Fact]
		public void ButtonTogglesTheListener()
		{
			using (Ide oIde = Started())
			{
				Assert.StartsWith("Status: Enabled", Tooltip(oIde));
				oIde.Run(Toggle);
				Assert.StartsWith("Status: Disabled", Tooltip(oIde));
				// With the listener off, a debug start writes nothing to the add-in's pane.
				oIde.Run("Debug.Start");
				Assert.Equal("", oIde.Pane(Pane));
			}
		}

		[Fact]
		public void OtherProjectKindNinchesTheCommand()
		{
			using (Ide oIde = Started())
			{
				// Fetched once; its Status is read again after each selection, so it follows the
				// selected project's kind.
				CommandModel oCommand = oIde.Dte.CommandsModel.Named(Toggle);
				oIde.Select("Docs");
				Assert.Equal(vsCommandStatus.vsCommandStatusNinched, oCommand.Status);
				Assert.StartsWith("Status: Disabled", Tooltip(oIde));
				oIde.Select("DbxProject");
				Assert.Equal(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled, oCommand.Status);
				Assert.StartsWith("Status: Enabled", Tooltip(oIde));
			}
		}

		[Fact]
		public void DebugStartLaunchesAcadAndAttaches()
		{
			using (Ide oIde = Started())
			{
				// An acad.exe that was running already is not the one attached
				System.Diagnostics.Process oOther = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
					Path.Combine(oIde.Folder, "acad", "acad.exe")) { UseShellExecute = false, WorkingDirectory = oIde.Folder });
				try
				{
					oIde.Run("Debug.Start");
					Assert.NotEqual(oOther.Id, oIde.Dte.Debugger.DebuggedProcesses.List.Single().ProcessID);
				}
				finally
				{
					// Ide.Dispose kills only the debugger's processes, so this one is ended here
					// even if the assertion fails.
					oOther.Kill();
				}

				string sLog = File.ReadAllText(Path.Combine(oIde.Folder, "Sample", "ArxProject", "Debug", "acad.log"));
				Assert.Contains("argument: /nologo", sLog);
				Assert.True(File.Exists(Path.Combine(oIde.Folder, "Sample", "ArxProject", "Debug", "ArxProject.arx")));
				ProcessModel oAcad = oIde.Dte.Debugger.DebuggedProcesses.List.Single();
				Assert.EndsWith("acad.exe", oAcad.Name);
				Assert.Equal(dbgDebugMode.dbgRunMode, oIde.Dte.Debugger.CurrentMode);
				// The IDE's own start was cancelled
				Assert.Equal("", oIde.Pane("Debug"));
				Assert.Contains("Attaching the debugger to acad.exe process", oIde.Pane(Pane));

				// Already attached: the start goes on to the IDE
				oIde.Run("Debug.Start");
				// A second acad.exe would make this list hold two entries.
				Assert.Single(oIde.Dte.Debugger.DebuggedProcesses.List);
			}
		}

		[Fact]
		public void StopDebuggingTerminatesAcad()
		{
			using (Ide oIde = Started())
			{
				oIde.Run("Debug.Start");
				// Kept because after the stop the process leaves the debugged list; a fresh
				// ProcessModel on the id checks it has ended.
				int id = oIde.Dte.Debugger.DebuggedProcesses.List.Single().ProcessID;
				oIde.Run("Debug.StopDebugging");

				Assert.Contains("Terminating AutoCAD...", oIde.Pane(Pane));
				// The closing message comes from another thread, so the pane is polled with window
				// messages pumped, for up to five seconds.
				Assert.True(Ide.WaitFor(() => oIde.Pane(Pane).Contains("AutoCAD closed...")));
				Assert.True(Ide.WaitFor(() => !new ProcessModel(null, id, "").IsRunning));
				Assert.Equal(dbgDebugMode.dbgDesignMode, oIde.Dte.Debugger.CurrentMode);

				oIde.Run("Debug.Start");
				id = oIde.Dte.Debugger.DebuggedProcesses.List.Single().ProcessID;
				oIde.Run("Debug.DetachAll");
				Assert.EndsWith("Detached from AutoCAD...", oIde.Pane(Pane));
				// The detach leaves it running: it is ended here
				System.Diagnostics.Process.GetProcessById(id).Kill();

				oIde.Run("Debug.Start");
				// Killing acad.exe from outside must still produce the closing message at the end
				// of the pane.
				System.Diagnostics.Process.GetProcessById(oIde.Dte.Debugger.DebuggedProcesses.List.Single().ProcessID).Kill();
				Assert.True(Ide.WaitFor(() => oIde.Pane(Pane).EndsWith("AutoCAD closed...")));
			}
		}

		[Fact]
		public void ExitKeepsTheListenerStateForTheNextStart()
		{
			using (Ide oFirst = new Ide())
			{
				oFirst.OpenSample();
				AddInHost oAddIn = oFirst.LoadDebugAttach();
				oAddIn.StartupComplete();
				oFirst.Select("ArxProject");
				oFirst.Run(Toggle);
				// The bar's row is changed before exit so the next start can show that the layout
				// was saved.
				oFirst.Dte.CommandBarsModel.Bars.Single(b => b.Name == "ObjectARX DebugAttach").RowIndex = 3;
				oFirst.Run("File.Exit");
				// Shuts the add-in down and then saves the command bars, the order the IDE program
				// uses.
				oFirst.Exit(oAddIn);

				// Same folder, so not a first start: the saved listener state and bar layout are
				// kept.
				using (Ide oNext = new Ide(oFirst.Folder))
				{
					oNext.OpenSample();
					oNext.LoadDebugAttach().StartupComplete();
					Assert.StartsWith("Status: Enabled", Tooltip(oNext));
					Assert.Equal(3, oNext.Dte.CommandBarsModel.Bars.Single(b => b.Name == "ObjectARX DebugAttach").RowIndex);
				}
			}
		}

		[Fact]
		public void DebugStartErrorsStopIt()
		{
			string sArxError = "Please set valid path to acad.exe";
			// An empty command in the ARX configuration gives the warning and one message box
			// captioned with the startup project.
			using (Ide oIde = Started("command", ""))
			{
				oIde.Run("Debug.Start");
				Assert.Contains("Warning: " + sArxError, oIde.Pane(Pane));
				Assert.Equal(new[] { "ObjectARX DebugAttach - Startup Project: ArxProject" }, oIde.MessageBoxes);
				Assert.Empty(oIde.Dte.Debugger.DebuggedProcesses.List);
			}
			// A .dll with another command: a warning, then the IDE debugs it itself
			using (Ide oIde = Started("primaryOutput", "Debug\\ArxProject.dll", "command", "/bin/sleep", "commandArguments", "30"))
			{
				oIde.Run("Debug.Start");
				Assert.Contains("Warning: The command option is not set acad.exe", oIde.Pane(Pane));
				Assert.Contains("Started '\\bin\\sleep'", oIde.Pane("Debug"));
				// Ends the debugged /bin/sleep, which would otherwise run for 30 seconds.
				oIde.Run("Debug.StopDebugging");
			}
			// A command pointing to no file gives the same warning as an empty one.
			using (Ide oIde = Started("command", "..\\..\\missing\\acad.exe"))
			{
				oIde.Run("Debug.Start");
				Assert.Contains("Warning: " + sArxError, oIde.Pane(Pane));
			}
			using (Ide oIde = Started("workingDirectory", "NoSuchFolder"))
			{
				oIde.Run("Debug.Start");
				Assert.Contains("Warning: Please set working directory", oIde.Pane(Pane));
				Assert.Empty(oIde.Dte.Debugger.DebuggedProcesses.List);
			}
			using (Ide oIde = Started())
			{
				// Removing a source file makes the build fail, and the add-in stops the start.
				File.Delete(Path.Combine(oIde.Folder, "Sample", "ArxProject", "MyEntity.cpp"));
				oIde.Run("Debug.Start");
				Assert.Contains("Last Build process was not successful.", oIde.Pane(Pane));
				Assert.Contains("1 failed", oIde.Pane("Build"));
			}
			// Another kind of startup project: a message, then the IDE's own start
			using (Ide oIde = Started())
			{
				oIde.Dte.SolutionModel.StartupProject = "Docs";
				oIde.Run("Debug.Start");
				Assert.Equal(new[] { "ObjectARX DebugAttach - Startup Project: Docs" }, oIde.MessageBoxes);
				Assert.Contains("Warning: Startup project is not a VC++ project", oIde.Pane(Pane));
				Assert.Contains("Unable to start debugging", oIde.Pane("Debug"));
			}
			// In break mode the start goes on to the IDE, which resumes
			using (Ide oIde = Started())
			{
				oIde.Run("Debug.Start");
				oIde.Run("Debug.BreakAll");
				Assert.Equal(dbgDebugMode.dbgBreakMode, oIde.Dte.Debugger.CurrentMode);
				// A start in break mode resumes the debuggee rather than launching another
				// acad.exe.
				oIde.Run("Debug.Start");
				Assert.Equal(dbgDebugMode.dbgRunMode, oIde.Dte.Debugger.CurrentMode);
				Assert.Single(oIde.Dte.Debugger.DebuggedProcesses.List);
			}
		}
	}
}
