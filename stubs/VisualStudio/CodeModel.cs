/*
 * The IDE's stand-in: the C++ code model of the projects, computed from the files' text by
 * CodeParser. Elements are handles (a file and a class name, a class and a function name with its
 * rank among overloads) that find themselves again in the current text at every call, so they
 * stay valid while the text changes. Edits (AddFunction, AddParameter, Comment, BodyText, Name,
 * IsConstant) change the text, which the file's buffer writes to disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EnvDTE;
using Microsoft.VisualStudio.VCCodeModel;

namespace VisualStudio
{
	/// <summary>
	/// A file of a project: its buffer and its last reading.
	/// </summary>
	public class SourceFile
	{
		public readonly ProjectModel Project;
		public readonly TextBuffer Buffer;
		public ProjectItemModel Item;
		private ParsedFile mParsed;
		private int mParsedVersion = -1;

		public SourceFile(ProjectModel oProject, string sPath)
		{
			Project = oProject;
			Buffer = new TextBuffer(sPath);
		}

		public string WindowsPath { get { return Dte.ToWindows(Buffer.FilePath); } }

		public ParsedFile Parsed
		{
			get
			{
				if (mParsedVersion != Buffer.Version)
				{
					mParsed = CodeParser.Parse(Buffer.Text);
					mParsedVersion = Buffer.Version;
				}
				return mParsed;
			}
		}

		public PointModel Point(int index, Type oType)
		{
			return new PointModel(Buffer, index, oType) { Document = Project.Dte.DocumentOf(Buffer) };
		}
	}

	/// <summary>
	/// A list of elements, computed again at every call. Item takes a 1-based index or a name.
	/// </summary>
	public class ElementsModel : Model
	{
		private readonly Func<IEnumerable<CodeElementModel>> mItems;
		public readonly object Parent;

		public ElementsModel(object oParent, Func<IEnumerable<CodeElementModel>> oItems)
		{
			Parent = oParent;
			mItems = oItems;
		}

		public override Type ComType { get { return typeof(VCCodeElements); } }

		public int Count { get { return mItems().Count(); } }

		public IEnumerator GetEnumerator() { return mItems().ToList().GetEnumerator(); }

		public CodeElementModel Item(object index)
		{
			List<CodeElementModel> items = mItems().ToList();
			if (index is int)
			{
				if ((int)index < 1 || (int)index > items.Count)
					throw new ArgumentException("No element at " + index);
				return items[(int)index - 1];
			}
			CodeElementModel oFound = Find(index as string);
			if (oFound == null)
				throw new ArgumentException("No element named " + index);
			return oFound;
		}

		public CodeElementModel Find(string sName)
		{
			return mItems().FirstOrDefault(e => e.Name == sName);
		}
	}

	public abstract class CodeElementModel : Model
	{
		public readonly SourceFile SourceFile;

		protected CodeElementModel(SourceFile oFile)
		{
			SourceFile = oFile;
		}

		public abstract string Name { get; set; }
		public virtual string FullName { get { return Name; } }
		public abstract vsCMElement Kind { get; }
		protected abstract int StartIndex { get; }
		protected abstract int EndIndex { get; }

		public string File { get { return SourceFile.WindowsPath; } }
		public ProjectModel Project { get { return SourceFile.Project; } }
		public ProjectItemModel ProjectItem { get { return SourceFile.Item; } }
		public Dte DTE { get { return SourceFile.Project.Dte; } }
		public PointModel StartPoint { get { return SourceFile.Point(StartIndex, typeof(TextPoint)); } }
		public PointModel EndPoint { get { return SourceFile.Point(EndIndex, typeof(TextPoint)); } }
		public virtual ElementsModel Children { get { return new ElementsModel(this, () => new CodeElementModel[0]); } }

		protected string Text { get { return SourceFile.Buffer.Text; } }

		protected void Replace(int index, int length, string sText)
		{
			SourceFile.Buffer.Replace(index, length, sText);
		}

		/// <summary>
		/// The spaces and tabs that start the line holding index.
		/// </summary>
		protected string IndentAt(int index, TextBuffer oBuffer = null)
		{
			string sText = (oBuffer ?? SourceFile.Buffer).Text;
			int iStart = sText.LastIndexOf('\n', Math.Max(0, index - 1)) + 1;
			int iEnd = iStart;
			while (iEnd < sText.Length && (sText[iEnd] == ' ' || sText[iEnd] == '\t'))
				iEnd++;
			return sText.Substring(iStart, iEnd - iStart);
		}
	}

	public class MacroElement : CodeElementModel
	{
		private readonly string mName;

		public MacroElement(SourceFile oFile, string sName) : base(oFile) { mName = sName; }

		public override Type ComType { get { return typeof(VCCodeElement); } }
		public override string Name { get { return mName; } set { throw new NotSupportedException(); } }
		public override vsCMElement Kind { get { return vsCMElement.vsCMElementMacro; } }
		private ParsedMacro Parsed { get { return SourceFile.Parsed.Macros.First(m => m.Name == mName); } }
		protected override int StartIndex { get { return Parsed.Start; } }
		protected override int EndIndex { get { return Parsed.End; } }
	}

	public class ClassElement : CodeElementModel
	{
		private readonly string mName;

		public ClassElement(SourceFile oFile, string sName) : base(oFile) { mName = sName; }

		public override Type ComType { get { return typeof(VCCodeClass); } }

		/// <summary>
		/// The class in the current text; a class that is gone throws.
		/// </summary>
		public ParsedClass Parsed
		{
			get
			{
				ParsedClass oClass = SourceFile.Parsed.Classes.FirstOrDefault(c => c.Name == mName);
				if (oClass == null)
					throw new ArgumentException("Class " + mName + " no longer exists");
				return oClass;
			}
		}

		/// <summary>
		/// Renaming a class throws NotSupportedException in this stub, unlike the real VCCodeClass,
		/// whose Name setter renames the class.
		/// </summary>
		public override string Name { get { return Parsed.Name; } set { throw new NotSupportedException(); } }
		public override vsCMElement Kind { get { return vsCMElement.vsCMElementClass; } }
		protected override int StartIndex { get { return Parsed.Start; } }
		protected override int EndIndex { get { return Parsed.BodyClose + 1; } }

		public override ElementsModel Children { get { return Functions; } }

		public ElementsModel Functions { get { return new ElementsModel(this, FunctionList); } }

		public List<CodeElementModel> FunctionList()
		{
			Dictionary<string, int> ranks = new Dictionary<string, int>();
			List<CodeElementModel> items = new List<CodeElementModel>();
			foreach (ParsedFunction oFunction in Parsed.Functions)
			{
				int iRank = ranks.ContainsKey(oFunction.Name) ? ranks[oFunction.Name] + 1 : 0;
				ranks[oFunction.Name] = iRank;
				items.Add(new FunctionElement(this, oFunction.Name, iRank));
			}
			return items;
		}

		public ElementsModel Bases
		{
			get { return new ElementsModel(this, () => Parsed.Bases.Select(b => (CodeElementModel)new BaseElement(this, b)).ToList()); }
		}

		/// <summary>
		/// Declares the function in the class, in the section of its access (made at the end of the
		/// class when missing). Its body goes inline, or into the file named by location when that
		/// is another file.
		/// </summary>
		public FunctionElement AddFunction(string sName, vsCMFunction eKind, object oType, object oPosition, vsCMAccess eAccess, object oLocation)
		{
			string sType = oType as string ?? "";
			string sVirtual = (eKind & vsCMFunction.vsCMFunctionVirtual) != 0 ? "virtual " : "";
			string sDecl = sVirtual + (sType.Length > 0 ? sType + " " : "") + sName + " ()";
			SourceFile oDefFile = null;
			string sLocation = oLocation as string;
			if (sLocation != null && Dte.ToWindows(sLocation) != File)
				oDefFile = Project.FileOf(sLocation);

			ParsedClass oClass = Parsed;
			string sMember = oDefFile == null ? sDecl + " {\n\t}\n" : sDecl + " ;\n";
			// oPosition is ignored here: the declaration always goes after the last function with
			// the same access, or into a new section at the end of the class. The real AddFunction
			// places it by Position: at the start, at the end or after a given element.
			ParsedFunction oLast = oClass.Functions.LastOrDefault(f => f.Access == eAccess);
			if (oLast != null)
			{
				int iLineEnd = Text.IndexOf('\n', oLast.End);
				int iAt = iLineEnd == -1 ? Text.Length : iLineEnd + 1;
				Replace(iAt, 0, IndentAt(oLast.Start) + sMember);
			}
			else
			{
				string sAccess = eAccess == vsCMAccess.vsCMAccessPublic ? "public" : eAccess == vsCMAccess.vsCMAccessProtected ? "protected" : "private";
				int iAt = Text.LastIndexOf('\n', oClass.BodyClose) + 1;
				Replace(iAt, 0, sAccess + ":\n\t" + sMember);
			}

			if (oDefFile != null)
			{
				string sDefType = Regex.Replace(sType, @"\b(static|virtual)\b", "").Trim();
				oDefFile.Buffer.Replace(oDefFile.Buffer.Text.Length, 0,
					"\n" + (sDefType.Length > 0 ? sDefType + " " : "") + mName + "::" + sName + " () {\n}\n");
			}
			return new FunctionElement(this, sName, Parsed.Functions.Count(f => f.Name == sName) - 1);
		}
	}

	public class BaseElement : CodeElementModel
	{
		private readonly ClassElement mOwner;
		private readonly string mName;

		public BaseElement(ClassElement oOwner, string sName) : base(oOwner.SourceFile)
		{
			mOwner = oOwner;
			mName = sName;
		}

		public override Type ComType { get { return typeof(VCCodeBase); } }
		public override string Name { get { return mName; } set { throw new NotSupportedException(); } }
		public override vsCMElement Kind { get { return vsCMElement.vsCMElementVCBase; } }
		protected override int StartIndex { get { return mOwner.Parsed.Start; } }
		protected override int EndIndex { get { return mOwner.Parsed.BodyOpen; } }

		/// <summary>
		/// The base class itself, from the project's files or its included headers.
		/// </summary>
		public ClassElement Class
		{
			get
			{
				ClassElement oClass = Project.CodeModel.CodeTypeFromFullName(mName);
				if (oClass == null)
					throw new ArgumentException("Class " + mName + " is not known");
				return oClass;
			}
		}
	}

	public class FunctionElement : CodeElementModel
	{
		private readonly ClassElement mClass;
		private string mName;
		private readonly int mRank;

		public FunctionElement(ClassElement oClass, string sName, int iRank) : base(oClass.SourceFile)
		{
			mClass = oClass;
			mName = sName;
			mRank = iRank;
		}

		public override Type ComType { get { return typeof(VCCodeFunction); } }

		public ParsedFunction Parsed
		{
			get
			{
				ParsedFunction oFunction = mClass.Parsed.Functions.Where(f => f.Name == mName).Skip(mRank).FirstOrDefault();
				if (oFunction == null)
					throw new ArgumentException("Function " + mName + " no longer exists");
				return oFunction;
			}
		}

		/// <summary>
		/// The file and reading of its body outside the class, if it has one.
		/// </summary>
		private Tuple<SourceFile, ParsedFunction> Definition
		{
			get
			{
				foreach (SourceFile oFile in Project.Files)
				{
					ParsedFunction oDef = oFile.Parsed.Definitions.Where(f => f.ClassName == mClass.Name && f.Name == mName).Skip(mRank).FirstOrDefault();
					if (oDef != null)
						return Tuple.Create(oFile, oDef);
				}
				return null;
			}
		}

		public override vsCMElement Kind { get { return vsCMElement.vsCMElementFunction; } }
		public override string FullName { get { return mClass.Name + "::" + mName; } }
		protected override int StartIndex { get { return Parsed.Start; } }
		protected override int EndIndex { get { return Parsed.End; } }
		public ClassElement Parent { get { return mClass; } }

		public vsCMFunction FunctionKind
		{
			get
			{
				if (mName == mClass.Name)
					return vsCMFunction.vsCMFunctionConstructor;
				if (mName.StartsWith("~"))
					return vsCMFunction.vsCMFunctionDestructor;
				return vsCMFunction.vsCMFunctionFunction;
			}
		}

		public vsCMAccess Access { get { return Parsed.Access; } }
		public bool IsVirtual { get { return Parsed.IsVirtual; } }
		public string TypeString { get { return Parsed.Type; } }
		public string DeclarationText { get { return Parsed.DeclarationText; } }
		public ElementsModel Parameters { get { return new ElementsModel(this, () => Parsed.Params.Select((p, i) => (CodeElementModel)new ParamElement(this, i)).ToList()); } }

		public string get_Prototype(int flags)
		{
			ParsedFunction oFunction = Parsed;
			string sPrototype = "";
			if ((flags & (int)vsCMPrototype.vsCMPrototypeType) != 0 && oFunction.Type.Length > 0)
				sPrototype += oFunction.Type + " ";
			if ((flags & (int)vsCMPrototype.vsCMPrototypeNoName) == 0)
				sPrototype += ((flags & (int)(vsCMPrototype.vsCMPrototypeFullname | vsCMPrototype.vsCMPrototypeClassName)) != 0 ? mClass.Name + "::" : "") + mName;
			sPrototype += "(" + string.Join(", ", oFunction.Params.Select(p => string.Join(" ",
				new[] { (flags & (int)vsCMPrototype.vsCMPrototypeParamTypes) != 0 ? p.Type : "", (flags & (int)vsCMPrototype.vsCMPrototypeParamNames) != 0 ? p.Name : "" }
				.Where(s => s.Length > 0)))) + ")";
			return sPrototype;
		}

		public override string Name
		{
			get { return Parsed.Name; }
			set
			{
				// The definition outside the class first, as it may lie further in the same file
				Tuple<SourceFile, ParsedFunction> oDef = Definition;
				ParsedFunction oDecl = Parsed;
				List<Tuple<SourceFile, int>> renames = new List<Tuple<SourceFile, int>>();
				renames.Add(Tuple.Create(SourceFile, NameIndex(SourceFile.Buffer.Text, oDecl)));
				if (oDef != null)
					renames.Add(Tuple.Create(oDef.Item1, NameIndex(oDef.Item1.Buffer.Text, oDef.Item2)));
				foreach (Tuple<SourceFile, int> oRename in renames.OrderByDescending(r => r.Item2))
					oRename.Item1.Buffer.Replace(oRename.Item2, mName.Length, value);
				mName = value;
			}
		}

		private int NameIndex(string sText, ParsedFunction oFunction)
		{
			return sText.LastIndexOf(mName, oFunction.OpenParen, oFunction.OpenParen - oFunction.Start + 1);
		}

		public bool IsConstant
		{
			get { return Parsed.IsConstant; }
			set
			{
				if (value == IsConstant)
					return;
				Tuple<SourceFile, ParsedFunction> oDef = Definition;
				if (oDef != null)
					SetConstant(oDef.Item1, oDef.Item2, value);
				SetConstant(SourceFile, Parsed, value);
			}
		}

		private static void SetConstant(SourceFile oFile, ParsedFunction oFunction, bool bConstant)
		{
			if (bConstant)
				oFile.Buffer.Replace(oFunction.CloseParen + 1, 0, " const");
			else
			{
				int iConst = oFile.Buffer.Text.IndexOf("const", oFunction.CloseParen, oFunction.DeclEnd - oFunction.CloseParen);
				if (iConst != -1)
					oFile.Buffer.Replace(iConst, 5, "");
			}
		}

		/// <summary>
		/// The // lines right above the declaration, without the slashes.
		/// </summary>
		public string Comment
		{
			get
			{
				Tuple<int, int> oRange = CommentRange();
				string sLines = Text.Substring(oRange.Item1, oRange.Item2 - oRange.Item1);
				return string.Join("\n", sLines.Split('\n').Where(l => l.Trim().Length > 0).Select(l => l.Trim().Substring(2).Trim()));
			}
			set
			{
				Tuple<int, int> oRange = CommentRange();
				string sIndent = IndentAt(Parsed.Start);
				Replace(oRange.Item1, oRange.Item2 - oRange.Item1, string.Join("", value.Split('\n').Select(l => sIndent + "//" + l + "\n")));
			}
		}

		private Tuple<int, int> CommentRange()
		{
			int iEnd = Text.LastIndexOf('\n', Math.Max(0, Parsed.Start - 1)) + 1;
			int iStart = iEnd;
			while (iStart > 0)
			{
				int iPrev = Text.LastIndexOf('\n', Math.Max(0, iStart - 2)) + 1;
				if (iStart - 1 < 0 || !Text.Substring(iPrev, iStart - iPrev).TrimStart().StartsWith("//"))
					break;
				iStart = iPrev;
				if (iPrev == 0)
					break;
			}
			return Tuple.Create(iStart, iEnd);
		}

		/// <summary>
		/// The text between the braces of its body, inline or outside the class.
		/// </summary>
		public string BodyText
		{
			get
			{
				Tuple<SourceFile, ParsedFunction> oBody = Body;
				return oBody.Item1.Buffer.Text.Substring(oBody.Item2.BodyOpen + 1, oBody.Item2.BodyClose - oBody.Item2.BodyOpen - 1);
			}
			set
			{
				Tuple<SourceFile, ParsedFunction> oBody = Body;
				// The text goes in as it is, on lines of its own
				string sText = value.Replace("\r\n", "\n");
				if (!sText.EndsWith("\n"))
					sText += "\n";
				oBody.Item1.Buffer.Replace(oBody.Item2.BodyOpen + 1, oBody.Item2.BodyClose - oBody.Item2.BodyOpen - 1,
					"\n" + sText + IndentAt(oBody.Item2.Start, oBody.Item1.Buffer));
			}
		}

		private Tuple<SourceFile, ParsedFunction> Body
		{
			get
			{
				if (Parsed.BodyOpen != -1)
					return Tuple.Create(SourceFile, Parsed);
				Tuple<SourceFile, ParsedFunction> oDef = Definition;
				if (oDef == null)
					throw new InvalidOperationException(FullName + " has no body");
				return oDef;
			}
		}

		/// <summary>
		/// Adds a parameter to the declaration and to the definition outside the class.
		/// </summary>
		public CodeParameter AddParameter(string sName, object oType, object oPosition)
		{
			// Unlike the real VCCodeFunction.AddParameter, which places the parameter by Position
			// and returns it, this stub ignores oPosition, always appends to the end of the list,
			// and returns null.
			string sParam = oType + " " + sName;
			Tuple<SourceFile, ParsedFunction> oDef = Definition;
			if (oDef != null)
				AddParam(oDef.Item1, oDef.Item2, sParam);
			AddParam(SourceFile, Parsed, sParam);
			return null;
		}

		private static void AddParam(SourceFile oFile, ParsedFunction oFunction, string sParam)
		{
			string sList = oFile.Buffer.Text.Substring(oFunction.OpenParen + 1, oFunction.CloseParen - oFunction.OpenParen - 1);
			if (sList.Trim().Length == 0)
				oFile.Buffer.Replace(oFunction.OpenParen + 1, sList.Length, sParam);
			else
				oFile.Buffer.Replace(oFunction.CloseParen, 0, ", " + sParam);
		}
	}

	public class ParamElement : CodeElementModel
	{
		private readonly FunctionElement mFunction;
		private readonly int mIndex;

		public ParamElement(FunctionElement oFunction, int index) : base(oFunction.SourceFile)
		{
			mFunction = oFunction;
			mIndex = index;
		}

		public override Type ComType { get { return typeof(VCCodeParameter); } }
		private ParsedParam Parsed { get { return mFunction.Parsed.Params[mIndex]; } }
		public override string Name { get { return Parsed.Name; } set { throw new NotSupportedException(); } }
		public string TypeString { get { return Parsed.Type; } }
		public override vsCMElement Kind { get { return vsCMElement.vsCMElementParameter; } }
		protected override int StartIndex { get { return mFunction.Parsed.OpenParen + 1; } }
		protected override int EndIndex { get { return mFunction.Parsed.CloseParen; } }
	}

	/// <summary>
	/// The code model of one file.
	/// </summary>
	public class FileCodeModelModel : Model
	{
		private readonly SourceFile mFile;

		public FileCodeModelModel(SourceFile oFile) { mFile = oFile; }

		public override Type ComType { get { return typeof(VCFileCodeModel); } }
		public PointModel StartPoint { get { return mFile.Point(0, typeof(TextPoint)); } }
		public PointModel EndPoint { get { return mFile.Point(mFile.Buffer.Text.Length, typeof(TextPoint)); } }
		public ProjectItemModel Parent { get { return mFile.Item; } }
		public ElementsModel Classes { get { return new ElementsModel(this, () => mFile.Project.CodeModel.ClassesOf(mFile)); } }
		public ElementsModel CodeElements { get { return new ElementsModel(this, () => mFile.Project.CodeModel.ElementsOf(mFile)); } }

		/// <summary>
		/// The model reads the text at every call, so it is always in step.
		/// </summary>
		public void Synchronize() { }
	}

	/// <summary>
	/// The code model of a project: the elements of its files, and for look-ups by name also the
	/// classes of the headers it includes.
	/// </summary>
	public class CodeModelModel : Model
	{
		private readonly ProjectModel mProject;
		private readonly Dictionary<string, ClassElement> mClasses = new Dictionary<string, ClassElement>();

		public CodeModelModel(ProjectModel oProject) { mProject = oProject; }

		public override Type ComType { get { return typeof(VCCodeModel); } }
		public ProjectModel Parent { get { return mProject; } }
		public Dte DTE { get { return mProject.Dte; } }

		/// <summary>
		/// One handle per class, so the IDE hands out the same object each time.
		/// </summary>
		private ClassElement ClassHandle(SourceFile oFile, string sName)
		{
			string sKey = oFile.Buffer.FilePath + "|" + sName;
			lock (mClasses)
			{
				if (!mClasses.ContainsKey(sKey))
					mClasses[sKey] = new ClassElement(oFile, sName);
				return mClasses[sKey];
			}
		}

		public List<CodeElementModel> ClassesOf(SourceFile oFile)
		{
			return oFile.Parsed.Classes.Select(c => (CodeElementModel)ClassHandle(oFile, c.Name)).ToList();
		}

		public List<CodeElementModel> ElementsOf(SourceFile oFile)
		{
			List<CodeElementModel> items = oFile.Parsed.Macros.Select(m => (CodeElementModel)new MacroElement(oFile, m.Name)).ToList();
			items.AddRange(ClassesOf(oFile));
			return items;
		}

		public ElementsModel CodeElements
		{
			get { return new ElementsModel(this, () => mProject.Files.SelectMany(ElementsOf).ToList()); }
		}

		public ClassElement CodeTypeFromFullName(string sName)
		{
			foreach (SourceFile oFile in mProject.Files.Concat(mProject.Includes))
				if (oFile.Parsed.Classes.Any(c => c.Name == sName))
					return ClassHandle(oFile, sName);
			return null;
		}

		/// <summary>
		/// The class of that name, or the member functions for Class::name.
		/// </summary>
		public ElementsModel CodeElementFromFullName(string sName)
		{
			return new ElementsModel(this, () =>
			{
				int iSep = sName.LastIndexOf("::");
				ClassElement oClass = CodeTypeFromFullName(iSep == -1 ? sName : sName.Substring(0, iSep));
				if (oClass == null)
					return new CodeElementModel[0];
				if (iSep == -1)
					return new CodeElementModel[] { oClass };
				string sMember = sName.Substring(iSep + 2);
				return oClass.FunctionList().Where(f => f.Name == sMember).ToList();
			});
		}
	}
}
