/*
 * The IDE's stand-in: the build and the debugger. Building writes each VC++ project's primary
 * output when all its listed files exist, and fails the project when one is missing. Debugging
 * builds the solution, then starts the startup project's debugging command as a debugged process;
 * processes of the machine can be attached, terminated and detached. The debugger events tell the
 * add-ins: run mode on a launch or an attach, break mode, design mode when the last debugged
 * process ends or is detached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using SysProcess = System.Diagnostics.Process;

namespace VisualStudio
{
	public class DebuggerModel : Model
	{
		private readonly Dte mDte;
		private dbgDebugMode mMode = dbgDebugMode.dbgDesignMode;
		private readonly List<ProcessModel> mDebugged = new List<ProcessModel>();
		private System.Threading.Timer mWatch;

		public DebuggerModel(Dte oDte) { mDte = oDte; }

		public override Type ComType { get { return typeof(Debugger); } }
		public Dte DTE { get { return mDte; } }
		public dbgDebugMode CurrentMode { get { return mMode; } }
		public ProcessModel CurrentProcess { get { lock (mDebugged) return mDebugged.LastOrDefault(); } }
		public ProcessesModel DebuggedProcesses { get { lock (mDebugged) return new ProcessesModel(mDebugged.ToList()); } }

		/// <summary>
		/// The machine's processes, each named by the full path of its executable.
		/// </summary>
		public ProcessesModel LocalProcesses
		{
			get
			{
				List<ProcessModel> processes = new List<ProcessModel>();
				foreach (SysProcess oProcess in SysProcess.GetProcesses())
				{
					try
					{
						processes.Add(new ProcessModel(this, oProcess.Id, Dte.ToWindows(oProcess.MainModule.FileName)));
					}
					catch
					{
						// A process without a readable executable cannot be debugged
					}
				}
				return new ProcessesModel(processes);
			}
		}

		private void Output(string sText)
		{
			mDte.OutputWindow.Pane("Debug").OutputString(sText + "\n");
		}

		public void BuildSolution()
		{
			mDte.SolutionModel.SolutionBuild.Build(true);
		}

		/// <summary>
		/// Debug.Start, StepInto and StepOver: go on from break mode, or launch the startup
		/// project's command.
		/// </summary>
		public void Go()
		{
			if (mMode == dbgDebugMode.dbgBreakMode)
			{
				mMode = dbgDebugMode.dbgRunMode;
				mDte.Events.DebuggerEvents.Fire("OnEnterRunMode", dbgEventReason.dbgEventReasonGo);
				return;
			}
			if (mMode == dbgDebugMode.dbgRunMode)
				return;

			Array startup = (Array)mDte.SolutionModel.SolutionBuild.StartupProjects;
			ProjectModel oProject = startup.Length > 0 ? mDte.SolutionModel.ProjectNamed((string)startup.GetValue(0)) : null;
			if (oProject == null || oProject.Configurations.Count == 0 || oProject.Configurations[0].DebugSettingsModel.Command == null)
			{
				Output("Unable to start debugging: the startup project has no debugging command.");
				return;
			}
			// The solution is built first; a failed build starts nothing
			SolutionBuildModel oBuild = mDte.SolutionModel.SolutionBuild;
			oBuild.Build(true);
			if (oBuild.LastBuildInfo != 0)
			{
				Output("There were build errors: debugging does not start.");
				return;
			}
			VCDebugSettingsModel oSettings = oProject.Configurations[0].DebugSettingsModel;
			// The launch is told before the program runs, as the IDE starts it suspended
			mMode = dbgDebugMode.dbgRunMode;
			mDte.Events.DebuggerEvents.Fire("OnEnterRunMode", dbgEventReason.dbgEventReasonLaunchProgram);
			System.Diagnostics.ProcessStartInfo oStart = new System.Diagnostics.ProcessStartInfo(Dte.FromWindows(oSettings.Command), oSettings.CommandArguments ?? "");
			oStart.UseShellExecute = false;
			oStart.WorkingDirectory = oSettings.WorkingDirectory != null ? Dte.FromWindows(oSettings.WorkingDirectory) : Path.GetDirectoryName(oProject.FilePath);
			SysProcess oProcess;
			try
			{
				oProcess = SysProcess.Start(oStart);
			}
			catch (Exception e)
			{
				Output("Unable to start program '" + oSettings.Command + "': " + e.Message);
				mMode = dbgDebugMode.dbgDesignMode;
				mDte.Events.DebuggerEvents.Fire("OnEnterDesignMode", dbgEventReason.dbgEventReasonEndProgram);
				return;
			}
			Output("Started '" + oSettings.Command + "' (process " + oProcess.Id + ").");
			Debug(new ProcessModel(this, oProcess.Id, oSettings.Command), null);
		}

		/// <summary>
		/// Puts the process under the debugger, and watches for its end.
		/// </summary>
		public void Debug(ProcessModel oProcess, dbgEventReason? eReason)
		{
			lock (mDebugged)
			{
				mDebugged.Add(oProcess);
				if (mWatch == null)
					mWatch = new System.Threading.Timer(s => Watch(), null, 500, 500);
			}
			mMode = dbgDebugMode.dbgRunMode;
			if (eReason != null)
				mDte.Events.DebuggerEvents.Fire("OnEnterRunMode", eReason.Value);
		}

		private void Watch()
		{
			ProcessModel[] ended;
			lock (mDebugged)
				ended = mDebugged.Where(p => !p.IsRunning).ToArray();
			foreach (ProcessModel oProcess in ended)
			{
				Output("The program '" + oProcess.Name + "' has exited.");
				Leave(oProcess, dbgEventReason.dbgEventReasonEndProgram);
			}
		}

		/// <summary>
		/// Takes the process from the debugger; with none left the IDE is back in design mode.
		/// </summary>
		public void Leave(ProcessModel oProcess, dbgEventReason eReason)
		{
			lock (mDebugged)
			{
				if (!mDebugged.Remove(oProcess) || mDebugged.Count > 0)
					return;
			}
			mMode = dbgDebugMode.dbgDesignMode;
			mDte.Events.DebuggerEvents.Fire("OnEnterDesignMode", eReason);
		}

		public void Break()
		{
			if (mMode != dbgDebugMode.dbgRunMode)
				return;
			mMode = dbgDebugMode.dbgBreakMode;
			mDte.Events.DebuggerEvents.Fire("OnEnterBreakMode", dbgEventReason.dbgEventReasonBreakpoint, dbgExecutionAction.dbgExecutionActionDefault);
		}

		public void Stop()
		{
			foreach (ProcessModel oProcess in DebuggedProcesses.List)
				oProcess.Terminate(false);
		}

		public void DetachAll()
		{
			foreach (ProcessModel oProcess in DebuggedProcesses.List)
				oProcess.Detach(false);
		}

		public ProcessModel Find(int id)
		{
			lock (mDebugged)
				return mDebugged.FirstOrDefault(p => p.ProcessID == id);
		}
	}

	public class ProcessesModel : Model
	{
		public readonly List<ProcessModel> List;

		public ProcessesModel(List<ProcessModel> processes) { List = processes; }

		public override Type ComType { get { return typeof(Processes); } }
		public int Count { get { return List.Count; } }
		public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
		public ProcessModel Item(object index) { return List[Convert.ToInt32(index) - 1]; }
	}

	public class ProcessModel : Model
	{
		private readonly DebuggerModel mDebugger;
		public int ProcessID { get; private set; }
		public string Name { get; private set; }

		public ProcessModel(DebuggerModel oDebugger, int id, string sName)
		{
			mDebugger = oDebugger;
			ProcessID = id;
			Name = sName;
		}

		public override Type ComType { get { return typeof(EnvDTE.Process); } }
		public DebuggerModel Parent { get { return mDebugger; } }

		public bool IsRunning
		{
			get
			{
				try
				{
					return !SysProcess.GetProcessById(ProcessID).HasExited;
				}
				catch (ArgumentException)
				{
					return false;
				}
			}
		}

		public void Attach()
		{
			if (mDebugger.Find(ProcessID) == null)
				mDebugger.Debug(this, dbgEventReason.dbgEventReasonAttachProgram);
		}

		public void Detach(bool bWaitForBreakOrEnd)
		{
			mDebugger.Leave(mDebugger.Find(ProcessID) ?? this, dbgEventReason.dbgEventReasonDetachProgram);
		}

		public void Terminate(bool bWaitForBreakOrEnd)
		{
			try
			{
				SysProcess.GetProcessById(ProcessID).Kill();
			}
			catch (ArgumentException)
			{
				// Already gone
			}
			mDebugger.Leave(mDebugger.Find(ProcessID) ?? this, dbgEventReason.dbgEventReasonEndProgram);
		}
	}
}
