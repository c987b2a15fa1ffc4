/*
 * The IDE's stand-in: a C++ reader for the code model, computed from a file's text alone. It finds
 * the top-level #define macros and classes (with their bases and access sections), each class's
 * member functions (name, kind, access, virtual, static, const, return type, parameters,
 * declaration text and inline body), and the functions defined outside their class
 * (Class::name). Comments and literals are blanked first, so offsets stay those of the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EnvDTE;

namespace VisualStudio
{
	/// <summary>
	/// Parse blanks comments and literals so regular expressions cannot match inside them, and
	/// records each offset's brace depth. It then reads #define names, the classes whose opening
	/// brace sits at file level or directly inside a namespace, and Class::name definitions that
	/// have a body. Every offset is an index into the given text. Unlike the IDE's code model,
	/// which also lists nested classes, enums and namespaces as code elements, this reader reports
	/// only macros, classes and functions.
	/// </summary>
	public class ParsedParam
	{
		public string Name = "";
		public string Type = "";
	}

	public class ParsedFunction
	{
		public string Name;
		public string ClassName;
		public string Type = "";
		public vsCMAccess Access;
		public bool IsVirtual, IsStatic, IsConstant;
		public List<ParsedParam> Params = new List<ParsedParam>();
		/// <summary>The declaration from its first word to its ';' or body, without either.</summary>
		public int Start, DeclEnd;
		/// <summary>Offsets of the parameter list's parentheses.</summary>
		public int OpenParen, CloseParen;
		/// <summary>Offsets of the body's braces; -1 without a body.</summary>
		public int BodyOpen = -1, BodyClose = -1;
		/// <summary>The end of the whole member, after its ';' or its body.</summary>
		public int End;
		public string DeclarationText;
	}

	public class ParsedClass
	{
		public string Name;
		public bool IsStruct;
		public List<string> Bases = new List<string>();
		public List<ParsedFunction> Functions = new List<ParsedFunction>();
		public int Start, BodyOpen, BodyClose;
	}

	public class ParsedMacro
	{
		public string Name;
		public int Start, End;
	}

	public class ParsedFile
	{
		public List<ParsedClass> Classes = new List<ParsedClass>();
		public List<ParsedMacro> Macros = new List<ParsedMacro>();
		/// <summary>Functions defined outside their class, as Class::name(...) { }.</summary>
		public List<ParsedFunction> Definitions = new List<ParsedFunction>();
	}

	public static class CodeParser
	{
		private static readonly Regex sClass = new Regex(@"\b(class|struct)\s+(\w+)\s*(?::([^{;]*))?\{");
		private static readonly Regex sMacro = new Regex(@"^[ \t]*#[ \t]*define[ \t]+(\w+)", RegexOptions.Multiline);
		private static readonly Regex sAccess = new Regex(@"\G\s*(public|protected|private)\s*:(?!:)");
		private static readonly Regex sDefinition = new Regex(@"(\w+)\s*::\s*(~?\w+)\s*\(");
		private static readonly string[] sTypeWords = { "int", "char", "double", "float", "bool", "long", "short", "unsigned", "void", "const", "signed" };

		/// <summary>
		/// The text with comments, strings and character literals replaced by spaces.
		/// </summary>
		public static string Mask(string sText)
		{
			StringBuilder oMasked = new StringBuilder(sText);
			for (int i = 0; i < sText.Length; i++)
			{
				int iEnd = -1;
				if (sText[i] == '/' && i + 1 < sText.Length && sText[i + 1] == '/')
					iEnd = sText.IndexOf('\n', i);
				else if (sText[i] == '/' && i + 1 < sText.Length && sText[i + 1] == '*')
					iEnd = sText.IndexOf("*/", i + 2) + 2;
				else if (sText[i] == '"' || sText[i] == '\'')
				{
					iEnd = i + 1;
					while (iEnd < sText.Length && sText[iEnd] != sText[i] && sText[iEnd] != '\n')
						iEnd += sText[iEnd] == '\\' ? 2 : 1;
					iEnd++;
				}
				if (iEnd == -1)
					continue;
				if (iEnd <= i || iEnd > sText.Length)
					iEnd = sText.Length;
				for (int j = i; j < iEnd; j++)
					if (oMasked[j] != '\n')
						oMasked[j] = ' ';
				i = iEnd - 1;
			}
			return oMasked.ToString();
		}

		/// <summary>
		/// Index of the bracket closing the one at index, or the text's length.
		/// </summary>
		public static int Matching(string sMasked, int index)
		{
			char cOpen = sMasked[index];
			char cClose = cOpen == '{' ? '}' : cOpen == '(' ? ')' : '>';
			int iDepth = 0;
			for (int i = index; i < sMasked.Length; i++)
			{
				if (sMasked[i] == cOpen)
					iDepth++;
				else if (sMasked[i] == cClose && --iDepth == 0)
					return i;
			}
			return sMasked.Length;
		}

		private static int[] Depths(string sMasked)
		{
			int[] depths = new int[sMasked.Length + 1];
			int iDepth = 0;
			for (int i = 0; i < sMasked.Length; i++)
			{
				if (sMasked[i] == '}')
					iDepth--;
				depths[i] = iDepth;
				if (sMasked[i] == '{')
					iDepth++;
			}
			depths[sMasked.Length] = iDepth;
			return depths;
		}

		public static string Normalize(string sType)
		{
			return Regex.Replace(Regex.Replace(sType.Trim(), @"\s+", " "), @"\s*([*&])", "$1");
		}

		public static ParsedFile Parse(string sText)
		{
			string sMasked = Mask(sText);
			int[] depths = Depths(sMasked);
			ParsedFile oFile = new ParsedFile();

			foreach (Match m in sMacro.Matches(sMasked))
			{
				int iEnd = sMasked.IndexOf('\n', m.Index);
				oFile.Macros.Add(new ParsedMacro { Name = m.Groups[1].Value, Start = m.Index, End = iEnd == -1 ? sMasked.Length : iEnd });
			}

			foreach (Match m in sClass.Matches(sMasked))
			{
				// Only classes at file level (or in a namespace): not nested ones
				if (depths[m.Index] != 0 && !InNamespace(sMasked, m.Index))
					continue;
				ParsedClass oClass = new ParsedClass();
				oClass.Name = m.Groups[2].Value;
				oClass.IsStruct = m.Groups[1].Value == "struct";
				oClass.Start = m.Index;
				oClass.BodyOpen = m.Index + m.Length - 1;
				oClass.BodyClose = Matching(sMasked, oClass.BodyOpen);
				foreach (string sBase in m.Groups[3].Value.Split(','))
				{
					string sName = Regex.Replace(sBase, @"\b(public|protected|private|virtual)\b", "").Trim();
					if (sName.Length > 0)
						oClass.Bases.Add(sName);
				}
				ReadMembers(sText, sMasked, oClass);
				oFile.Classes.Add(oClass);
			}

			foreach (Match m in sDefinition.Matches(sMasked))
			{
				if (depths[m.Index] != 0 && !InNamespace(sMasked, m.Index))
					continue;
				int iStart = StatementStart(sMasked, m.Index);
				ParsedFunction oFunction = ReadFunction(sText, sMasked, iStart, vsCMAccess.vsCMAccessPublic, m.Groups[1].Value);
				if (oFunction != null && oFunction.BodyOpen != -1 && oFunction.OpenParen == m.Index + m.Length - 1)
					oFile.Definitions.Add(oFunction);
			}
			return oFile;
		}

		private static bool InNamespace(string sMasked, int index)
		{
			int iDepth = 0;
			for (int i = index - 1; i >= 0; i--)
			{
				if (sMasked[i] == '}')
					iDepth++;
				else if (sMasked[i] == '{' && iDepth-- == 0)
					return Regex.IsMatch(sMasked.Substring(0, i), @"\bnamespace\s+\w*\s*$");
			}
			return false;
		}

		/// <summary>
		/// Back from index to just after the ';', '}', '{', ':' or preprocessor line before it.
		/// </summary>
		private static int StatementStart(string sMasked, int index)
		{
			int i = index;
			while (i > 0 && ";{}".IndexOf(sMasked[i - 1]) == -1 && !(sMasked[i - 1] == ':' && (i < 2 || sMasked[i - 2] != ':') && (i >= sMasked.Length || sMasked[i] != ':')))
			{
				if (sMasked[i - 1] == '\n' && LineStart(sMasked, i - 1).TrimStart().StartsWith("#"))
					break;
				i--;
			}
			while (i < index && char.IsWhiteSpace(sMasked[i]))
				i++;
			return i;
		}

		private static string LineStart(string sMasked, int iNewline)
		{
			int iStart = sMasked.LastIndexOf('\n', Math.Max(0, iNewline - 1)) + 1;
			return sMasked.Substring(iStart, iNewline - iStart);
		}

		private static void ReadMembers(string sText, string sMasked, ParsedClass oClass)
		{
			vsCMAccess eAccess = oClass.IsStruct ? vsCMAccess.vsCMAccessPublic : vsCMAccess.vsCMAccessPrivate;
			int i = oClass.BodyOpen + 1;
			while (i < oClass.BodyClose)
			{
				Match oLabel = sAccess.Match(sMasked, i);
				if (oLabel.Success && oLabel.Index + oLabel.Length <= oClass.BodyClose)
				{
					string sWord = oLabel.Groups[1].Value;
					eAccess = sWord == "public" ? vsCMAccess.vsCMAccessPublic : sWord == "protected" ? vsCMAccess.vsCMAccessProtected : vsCMAccess.vsCMAccessPrivate;
					i = oLabel.Index + oLabel.Length;
					continue;
				}
				while (i < oClass.BodyClose && char.IsWhiteSpace(sMasked[i]))
					i++;
				if (i >= oClass.BodyClose)
					break;
				if (sMasked[i] == '#')
				{
					int iLineEnd = sMasked.IndexOf('\n', i);
					i = iLineEnd == -1 ? oClass.BodyClose : iLineEnd + 1;
					continue;
				}

				// One member: up to its ';' or the end of its body
				int iEnd = i;
				while (iEnd < oClass.BodyClose && sMasked[iEnd] != ';' && sMasked[iEnd] != '{')
					iEnd++;
				ParsedFunction oFunction = null;
				// Only a member with a '(' before its ';' or '{' becomes a function. A data member
				// is passed over, so a class here lists no variables, whereas the IDE's code model
				// gives them as variable elements among the class's members.
				if (sMasked.IndexOf('(', i, iEnd - i) != -1)
					oFunction = ReadFunction(sText, sMasked, i, eAccess, oClass.Name);
				if (oFunction != null)
				{
					oClass.Functions.Add(oFunction);
					iEnd = oFunction.End;
				}
				else
				{
					if (iEnd < oClass.BodyClose && sMasked[iEnd] == '{')
						iEnd = Matching(sMasked, iEnd);
					iEnd++;
				}
				i = Math.Max(iEnd, i + 1);
			}
		}

		/// <summary>
		/// Reads the function declared or defined at start, or null when it is none.
		/// </summary>
		private static ParsedFunction ReadFunction(string sText, string sMasked, int iStart, vsCMAccess eAccess, string sClassName)
		{
			int iOpen = sMasked.IndexOf('(', iStart);
			if (iOpen == -1)
				return null;
			int iClose = Matching(sMasked, iOpen);
			if (iClose >= sMasked.Length)
				return null;

			string sHead = sMasked.Substring(iStart, iOpen - iStart).Trim();
			Match oName = Regex.Match(sHead, @"(~?\w+)$");
			if (!oName.Success)
				return null;

			ParsedFunction oFunction = new ParsedFunction();
			oFunction.ClassName = sClassName;
			oFunction.Access = eAccess;
			oFunction.Start = iStart;
			oFunction.OpenParen = iOpen;
			oFunction.CloseParen = iClose;
			oFunction.Name = oName.Groups[1].Value;

			string sPrefix = sHead.Substring(0, oName.Index).Trim();
			// A definition outside the class names it: Class::name
			sPrefix = Regex.Replace(sPrefix, @"\w+\s*::\s*$", "").Trim();
			oFunction.IsVirtual = Regex.IsMatch(sPrefix, @"\bvirtual\b");
			oFunction.IsStatic = Regex.IsMatch(sPrefix, @"\bstatic\b");
			oFunction.Type = Normalize(Regex.Replace(sPrefix, @"\b(virtual|static|inline|explicit|friend)\b", ""));

			foreach (string sParam in SplitParams(sText.Substring(iOpen + 1, iClose - iOpen - 1)))
			{
				string sDecl = sParam.Split('=')[0].Trim();
				if (sDecl.Length == 0 || sDecl == "void")
					continue;
				ParsedParam oParam = new ParsedParam();
				Match oLast = Regex.Match(sDecl, @"^(.*?[\s*&])(\w+)(\s*\[\s*\])?$");
				if (oLast.Success && !sTypeWords.Contains(oLast.Groups[2].Value) && oLast.Groups[1].Value.Trim().Length > 0)
				{
					oParam.Type = Normalize(oLast.Groups[1].Value + oLast.Groups[3].Value);
					oParam.Name = oLast.Groups[2].Value;
				}
				else
					oParam.Type = Normalize(sDecl);
				oFunction.Params.Add(oParam);
			}

			// After the parameters: const, = 0, then ';' or the body
			int i = iClose + 1;
			while (i < sMasked.Length && sMasked[i] != ';' && sMasked[i] != '{' && sMasked[i] != '}')
				i++;
			if (i >= sMasked.Length || sMasked[i] == '}')
				return null;
			string sTail = sMasked.Substring(iClose + 1, i - iClose - 1);
			oFunction.IsConstant = Regex.IsMatch(sTail, @"\bconst\b");
			oFunction.DeclEnd = iClose + 1 + sTail.TrimEnd().Length;
			if (sMasked[i] == '{')
			{
				oFunction.BodyOpen = i;
				oFunction.BodyClose = Matching(sMasked, i);
				oFunction.End = oFunction.BodyClose + 1;
				if (oFunction.End < sMasked.Length && sMasked[oFunction.End] == ';')
					oFunction.End++;
			}
			else
				oFunction.End = i + 1;
			oFunction.DeclarationText = Regex.Replace(sText.Substring(iStart, oFunction.DeclEnd - iStart), @"\s+", " ").Trim();
			return oFunction;
		}

		private static List<string> SplitParams(string sParams)
		{
			List<string> parts = new List<string>();
			int iDepth = 0, iStart = 0;
			for (int i = 0; i < sParams.Length; i++)
			{
				char c = sParams[i];
				if (c == '(' || c == '<' || c == '[')
					iDepth++;
				else if (c == ')' || c == '>' || c == ']')
					iDepth--;
				else if (c == ',' && iDepth == 0)
				{
					parts.Add(sParams.Substring(iStart, i - iStart));
					iStart = i + 1;
				}
			}
			parts.Add(sParams.Substring(iStart));
			return parts;
		}
	}
}
