/*
 * The IDE's stand-in: the solution, its projects and their files, read from a description in a
 * plain XML form of its own (the README shows it). A solution file lists project files and the
 * startup project; a project file gives the project's name, kind, configurations (output,
 * preprocessor definitions, debugging command, arguments and working folder), files, included
 * headers and build dependencies. Paths are relative to the file that names them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using EnvDTE;
using Microsoft.VisualStudio.VCProjectEngine;

namespace VisualStudio
{
	public class SolutionModel : Model
	{
		public readonly Dte Dte;
		public string FilePath = "";
		public readonly List<ProjectModel> ProjectList = new List<ProjectModel>();
		public string StartupProject = "";
		private readonly SolutionBuildModel mBuild;

		public SolutionModel(Dte oDte)
		{
			Dte = oDte;
			mBuild = new SolutionBuildModel(this);
		}

		public override Type ComType { get { return ComProxy.Combine(typeof(Solution), typeof(_Solution)); } }

		public bool IsOpen { get { return FilePath.Length > 0; } }
		public string FullName { get { return Dte.ToWindows(FilePath); } }
		public string FileName { get { return FullName; } }
		public Dte DTE { get { return Dte; } }
		public Dte Parent { get { return Dte; } }
		public int Count { get { return ProjectList.Count; } }
		public ProjectsModel Projects { get { return new ProjectsModel(this); } }
		public SolutionBuildModel SolutionBuild { get { return mBuild; } }
		public IEnumerator GetEnumerator() { return ProjectList.ToList().GetEnumerator(); }
		public ProjectModel Item(object index) { return Projects.Item(index); }

		public void Open(string sFile)
		{
			if (IsOpen)
				Close();
			FilePath = Path.GetFullPath(Dte.FromWindows(sFile));
			XmlDocument oDoc = new XmlDocument();
			oDoc.Load(FilePath);
			string sFolder = Path.GetDirectoryName(FilePath);
			foreach (XmlElement oProject in oDoc.SelectNodes("/Solution/Project"))
				ProjectList.Add(new ProjectModel(this, Path.Combine(sFolder, Dte.FromWindows(oProject.GetAttribute("file")))));
			XmlElement oStartup = (XmlElement)oDoc.SelectSingleNode("/Solution/StartupProject");
			StartupProject = oStartup != null ? oStartup.GetAttribute("name") : "";
			Dte.Events.SolutionEvents.Fire("Opened");
		}

		public void Close()
		{
			if (!IsOpen)
				return;
			Dte.Events.SolutionEvents.Fire("BeforeClosing");
			Dte.CloseDocuments();
			ProjectList.Clear();
			FilePath = "";
			StartupProject = "";
			Dte.SelectedProjects.Clear();
			Dte.Events.SolutionEvents.Fire("AfterClosing");
		}

		/// <summary>
		/// Adds the project that a project file describes.
		/// </summary>
		public ProjectModel AddFromFile(string sFile, bool bExclusive)
		{
			// bExclusive is ignored, so the project always joins the open solution. In Visual
			// Studio, true closes the current solution and puts the project in a new one.
			ProjectModel oProject = new ProjectModel(this, Path.GetFullPath(Dte.FromWindows(sFile)));
			ProjectList.Add(oProject);
			Dte.Events.SolutionEvents.Fire("ProjectAdded", oProject);
			return oProject;
		}

		public void Remove(object oProject)
		{
			ProjectList.Remove((ProjectModel)oProject);
			Dte.SelectedProjects.Remove((ProjectModel)oProject);
			Dte.Events.SolutionEvents.Fire("ProjectRemoved", oProject);
		}

		public ProjectModel ProjectNamed(string sName)
		{
			return ProjectList.FirstOrDefault(p => p.Name == sName || p.UniqueName == sName);
		}
	}

	public class ProjectsModel : Model
	{
		private readonly SolutionModel mSolution;

		public ProjectsModel(SolutionModel oSolution) { mSolution = oSolution; }

		public override Type ComType { get { return typeof(Projects); } }
		public int Count { get { return mSolution.ProjectList.Count; } }
		public SolutionModel Parent { get { return mSolution; } }
		public IEnumerator GetEnumerator() { return mSolution.ProjectList.ToList().GetEnumerator(); }

		/// <summary>
		/// A project by 1-based index, name or unique name.
		/// </summary>
		public ProjectModel Item(object index)
		{
			ProjectModel oProject = index is int ? mSolution.ProjectList.ElementAtOrDefault((int)index - 1) : mSolution.ProjectNamed(index as string);
			if (oProject == null)
				throw new ArgumentException("No project " + index);
			return oProject;
		}
	}

	public class ProjectModel : Model
	{
		public const string VCProjectKind = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";

		public readonly SolutionModel Solution;
		public readonly string FilePath;
		private string mName;
		public readonly string KindGuid;
		public readonly List<SourceFile> Files = new List<SourceFile>();
		public readonly List<SourceFile> Includes = new List<SourceFile>();
		public readonly List<string> Dependencies = new List<string>();
		public readonly List<VCConfigurationModel> Configurations = new List<VCConfigurationModel>();
		public readonly CodeModelModel CodeModelModel;
		private readonly VCProjectModel mVCProject;

		public ProjectModel(SolutionModel oSolution, string sFile)
		{
			Solution = oSolution;
			FilePath = sFile;
			XmlDocument oDoc = new XmlDocument();
			oDoc.Load(sFile);
			XmlElement oRoot = oDoc.DocumentElement;
			mName = oRoot.GetAttribute("name");
			KindGuid = oRoot.GetAttribute("kind");
			string sFolder = Path.GetDirectoryName(sFile);

			foreach (XmlElement oConfig in oRoot.SelectNodes("Configuration"))
				Configurations.Add(new VCConfigurationModel(this, oConfig, sFolder));
			foreach (XmlElement oFile in oRoot.SelectNodes("File"))
				AddFile(Path.Combine(sFolder, Dte.FromWindows(oFile.GetAttribute("path"))));
			foreach (XmlElement oFile in oRoot.SelectNodes("Include"))
				Includes.Add(new SourceFile(this, Path.GetFullPath(Path.Combine(sFolder, Dte.FromWindows(oFile.GetAttribute("path"))))));
			foreach (XmlElement oDependency in oRoot.SelectNodes("Dependency"))
				Dependencies.Add(oDependency.GetAttribute("project"));

			CodeModelModel = new CodeModelModel(this);
			mVCProject = KindGuid == VCProjectKind ? new VCProjectModel(this) : null;
		}

		public override Type ComType { get { return typeof(Project); } }

		public Dte Dte { get { return Solution.Dte; } }
		public Dte DTE { get { return Dte; } }
		public string Kind { get { return KindGuid; } }
		public string FullName { get { return Dte.ToWindows(FilePath); } }
		public string FileName { get { return FullName; } }
		/// <summary>
		/// The name is built from the project file's own folder and file name only. For example,
		/// /s/a/b/p.vcproj gives b\p.vcproj. Visual Studio instead gives the path relative to the
		/// solution folder, so the two agree only for a project that lies one folder below the
		/// solution file.
		/// </summary>
		public string UniqueName { get { return Path.GetFileName(Path.GetDirectoryName(FilePath)) + "\\" + Path.GetFileName(FilePath); } }
		/// <summary>
		/// A VC++ project's VCProject; another kind of project has an object of its own kind, which
		/// no add-in reads, here a plain one.
		/// </summary>
		public object Object { get { return mVCProject ?? mOtherObject; } }
		private readonly object mOtherObject = new object();
		public CodeModelModel CodeModel { get { return mVCProject != null ? CodeModelModel : null; } }
		public ProjectItemsModel ProjectItems { get { return new ProjectItemsModel(this); } }
		public ConfigurationManagerModel ConfigurationManager { get { return new ConfigurationManagerModel(this); } }

		public string Name
		{
			get { return mName; }
			set
			{
				string sOldName = mName;
				mName = value;
				if (Solution.StartupProject == sOldName)
					Solution.StartupProject = value;
				Dte.Events.SolutionEvents.Fire("ProjectRenamed", this, sOldName);
			}
		}

		public SourceFile AddFile(string sPath)
		{
			SourceFile oFile = new SourceFile(this, Path.GetFullPath(sPath));
			oFile.Item = new ProjectItemModel(oFile);
			Files.Add(oFile);
			return oFile;
		}

		public SourceFile FileOf(string sPath)
		{
			string sWindows = Dte.ToWindows(Path.GetFullPath(Dte.FromWindows(sPath)));
			return Files.FirstOrDefault(f => f.WindowsPath == sWindows);
		}
	}

	public class ProjectItemsModel : Model
	{
		private readonly ProjectModel mProject;

		public ProjectItemsModel(ProjectModel oProject) { mProject = oProject; }

		public override Type ComType { get { return typeof(ProjectItems); } }
		public int Count { get { return mProject.Files.Count; } }
		public ProjectModel Parent { get { return mProject; } }
		public ProjectModel ContainingProject { get { return mProject; } }
		public IEnumerator GetEnumerator() { return mProject.Files.Select(f => f.Item).ToList().GetEnumerator(); }

		/// <summary>
		/// An item by 1-based index, file name or full path; null when the project has none.
		/// </summary>
		public ProjectItemModel Item(object index)
		{
			if (index is int)
				return mProject.Files.ElementAtOrDefault((int)index - 1)?.Item;
			string sName = (string)index;
			SourceFile oFile = mProject.Files.FirstOrDefault(f => f.Item.Name == sName) ?? mProject.FileOf(sName);
			return oFile?.Item;
		}

		public ProjectItemModel AddFromFile(string sPath)
		{
			SourceFile oFile = mProject.AddFile(Dte.FromWindows(sPath));
			mProject.Dte.Events.SolutionItemsEvents.Fire("ItemAdded", oFile.Item);
			return oFile.Item;
		}
	}

	public class ProjectItemModel : Model
	{
		public readonly SourceFile SourceFile;
		private FileCodeModelModel mCodeModel;

		public ProjectItemModel(SourceFile oFile) { SourceFile = oFile; }

		public override Type ComType { get { return typeof(ProjectItem); } }
		public string Name { get { return Path.GetFileName(SourceFile.Buffer.FilePath); } }
		/// <summary>
		/// A fixed value, since every item here is a file. In Visual Studio, folders and virtual
		/// folders report other kinds.
		/// </summary>
		public string Kind { get { return EnvDTE.Constants.vsProjectItemKindPhysicalFile; } }
		public ProjectModel ContainingProject { get { return SourceFile.Project; } }
		public Dte DTE { get { return SourceFile.Project.Dte; } }
		public DocumentModel Document { get { return DTE.DocumentOf(SourceFile.Buffer); } }

		public FileCodeModelModel FileCodeModel
		{
			get
			{
				if (mCodeModel == null && SourceFile.Project.Object != null)
					mCodeModel = new FileCodeModelModel(SourceFile);
				return mCodeModel;
			}
		}

		public void Remove()
		{
			ProjectModel oProject = SourceFile.Project;
			oProject.Files.Remove(SourceFile);
			oProject.Dte.Events.SolutionItemsEvents.Fire("ItemRemoved", this);
		}
	}

	public class ConfigurationManagerModel : Model
	{
		private readonly ProjectModel mProject;

		public ConfigurationManagerModel(ProjectModel oProject) { mProject = oProject; }

		public override Type ComType { get { return typeof(ConfigurationManager); } }

		/// <summary>
		/// The first configuration is the active one.
		/// </summary>
		public ConfigurationModel ActiveConfiguration
		{
			get { return new ConfigurationModel(mProject.Configurations.Count > 0 ? mProject.Configurations[0].ConfigurationName : "Debug"); }
		}
	}

	public class ConfigurationModel : Model
	{
		private readonly string mName;

		public ConfigurationModel(string sName) { mName = sName; }

		public override Type ComType { get { return typeof(Configuration); } }
		public string ConfigurationName { get { return mName; } }
	}

	public class SolutionBuildModel : Model
	{
		private readonly SolutionModel mSolution;

		public SolutionBuildModel(SolutionModel oSolution) { mSolution = oSolution; }

		public override Type ComType { get { return typeof(SolutionBuild); } }
		public SolutionModel Parent { get { return mSolution; } }

		/// <summary>
		/// The unique names of the startup projects.
		/// </summary>
		public object StartupProjects
		{
			get
			{
				ProjectModel oProject = mSolution.ProjectNamed(mSolution.StartupProject);
				return oProject == null ? new object[0] : new object[] { oProject.UniqueName };
			}
		}

		public BuildDependenciesModel BuildDependencies { get { return new BuildDependenciesModel(mSolution); } }
		public vsBuildState BuildState { get; private set; }
		/// <summary>
		/// The count of projects that failed in the last build.
		/// </summary>
		public int LastBuildInfo { get; private set; }

		/// <summary>
		/// Builds each VC++ project: when all its files exist its primary output is written,
		/// otherwise it fails. The build is done when this returns.
		/// </summary>
		public void Build(bool bWaitForBuildToFinish)
		{
			// bWaitForBuildToFinish is ignored and the whole build runs before this returns. In
			// Visual Studio, false makes Build return at once while the build goes on.
			PaneModel oPane = mSolution.Dte.OutputWindow.Pane("Build");
			oPane.Clear();
			BuildState = vsBuildState.vsBuildStateInProgress;
			int iFailed = 0;
			foreach (ProjectModel oProject in mSolution.ProjectList.Where(p => p.Object != null))
			{
				oPane.OutputString("------ Build started: Project: " + oProject.Name + " ------\n");
				SourceFile oMissing = oProject.Files.FirstOrDefault(f => !File.Exists(f.Buffer.FilePath));
				if (oMissing != null)
				{
					oPane.OutputString("fatal error C1083: Cannot open source file: '" + oMissing.WindowsPath + "'\n");
					iFailed++;
					continue;
				}
				foreach (VCConfigurationModel oConfig in oProject.Configurations)
				{
					string sOutput = Dte.FromWindows(oConfig.PrimaryOutput);
					Directory.CreateDirectory(Path.GetDirectoryName(sOutput));
					File.WriteAllText(sOutput, "Built by the IDE stand-in from " + string.Join(", ", oProject.Files.Select(f => f.Item.Name)) + "\n");
					oPane.OutputString(oProject.Name + " - " + oConfig.PrimaryOutput + "\n");
				}
			}
			oPane.OutputString("---------------------- Done ----------------------\n" + "Build: " + (mSolution.ProjectList.Count(p => p.Object != null) - iFailed) + " succeeded, " + iFailed + " failed\n");
			LastBuildInfo = iFailed;
			BuildState = vsBuildState.vsBuildStateDone;
		}
	}

	public class BuildDependenciesModel : Model
	{
		private readonly SolutionModel mSolution;

		public BuildDependenciesModel(SolutionModel oSolution) { mSolution = oSolution; }

		public override Type ComType { get { return typeof(BuildDependencies); } }
		public int Count { get { return mSolution.ProjectList.Count; } }
		public IEnumerator GetEnumerator() { return mSolution.ProjectList.Select(p => new BuildDependencyModel(p)).ToList().GetEnumerator(); }

		public BuildDependencyModel Item(object index)
		{
			ProjectModel oProject = index is int ? mSolution.ProjectList[(int)index - 1] : index as ProjectModel ?? mSolution.ProjectNamed(index as string);
			return new BuildDependencyModel(oProject);
		}
	}

	public class BuildDependencyModel : Model
	{
		private readonly ProjectModel mProject;

		public BuildDependencyModel(ProjectModel oProject) { mProject = oProject; }

		public override Type ComType { get { return typeof(BuildDependency); } }
		public ProjectModel Project { get { return mProject; } }

		public object RequiredProjects
		{
			get { return mProject.Dependencies.Select(d => mProject.Solution.ProjectNamed(d)).Where(p => p != null).Cast<object>().ToArray(); }
		}
	}

	/// <summary>
	/// A collection of the VC project engine: Item takes a 1-based index or a name.
	/// </summary>
	public class VCCollectionModel : Model
	{
		private readonly IList mItems;
		private readonly Func<object, string, bool> mNamed;

		public VCCollectionModel(IList oItems, Func<object, string, bool> oNamed)
		{
			mItems = oItems;
			mNamed = oNamed;
		}

		public override Type ComType { get { return typeof(IVCCollection); } }
		public int Count { get { return mItems.Count; } }
		public IEnumerator GetEnumerator() { return mItems.GetEnumerator(); }

		public object Item(object index)
		{
			if (index is int)
				return (int)index >= 1 && (int)index <= mItems.Count ? mItems[(int)index - 1] : null;
			return mItems.Cast<object>().FirstOrDefault(o => mNamed(o, (string)index));
		}
	}

	public class VCProjectModel : Model
	{
		private readonly ProjectModel mProject;

		public VCProjectModel(ProjectModel oProject) { mProject = oProject; }

		public override Type ComType { get { return typeof(VCProject); } }
		public string Name { get { return mProject.Name; } }

		public object Configurations
		{
			get { return new VCCollectionModel(mProject.Configurations, (o, s) => ((VCConfigurationModel)o).Name == s || ((VCConfigurationModel)o).ConfigurationName == s); }
		}
	}

	public class VCConfigurationModel : Model
	{
		public string Name { get; private set; }
		public string PrimaryOutput { get; private set; }
		private readonly VCCLCompilerToolModel mCompiler;
		public readonly VCDebugSettingsModel DebugSettingsModel;

		public VCConfigurationModel(ProjectModel oProject, XmlElement oConfig, string sFolder)
		{
			Name = oConfig.GetAttribute("name");
			PrimaryOutput = Dte.ToWindows(Path.GetFullPath(Path.Combine(sFolder, Dte.FromWindows(oConfig.GetAttribute("primaryOutput")))));
			mCompiler = new VCCLCompilerToolModel(oConfig.GetAttribute("preprocessorDefinitions"));
			DebugSettingsModel = new VCDebugSettingsModel(oConfig, sFolder);
		}

		public override Type ComType { get { return typeof(VCConfiguration); } }
		public string ConfigurationName { get { return Name.Split('|')[0]; } }
		public object DebugSettings { get { return DebugSettingsModel; } }
		/// <summary>
		/// Only the compiler tool exists here. Item(1) or Item("VCCLCompilerTool") gives it, and
		/// any other tool name gives null, whereas a VC++ configuration also lists the linker and
		/// its other tools.
		/// </summary>
		public object Tools { get { return new VCCollectionModel(new[] { mCompiler }, (o, s) => s == "VCCLCompilerTool"); } }
	}

	public class VCCLCompilerToolModel : Model
	{
		private readonly string mDefinitions;

		public VCCLCompilerToolModel(string sDefinitions) { mDefinitions = sDefinitions; }

		public override Type ComType { get { return typeof(VCCLCompilerTool); } }
		public string PreprocessorDefinitions { get { return mDefinitions; } }
	}

	public class VCDebugSettingsModel : Model
	{
		public string Command { get; private set; }
		public string CommandArguments { get; private set; }
		/// <summary>
		/// Null when the project sets none.
		/// </summary>
		public string WorkingDirectory { get; private set; }

		public VCDebugSettingsModel(XmlElement oConfig, string sFolder)
		{
			Command = Absolute(oConfig.GetAttribute("command"), sFolder);
			CommandArguments = oConfig.GetAttribute("commandArguments");
			WorkingDirectory = Absolute(oConfig.GetAttribute("workingDirectory"), sFolder);
		}

		private static string Absolute(string sPath, string sFolder)
		{
			return sPath.Length == 0 ? null : Dte.ToWindows(Path.GetFullPath(Path.Combine(sFolder, Dte.FromWindows(sPath))));
		}

		public override Type ComType { get { return typeof(VCDebugSettings); } }
	}
}
