/*
 * The IDE's stand-in: the text of the files. Each file's text is a buffer kept in memory and
 * written to disk on every change; edit points, text points and selections are offsets into it,
 * 1-based as the IDE counts them (a line end is one character), and follow the edits made before
 * them. FindPattern takes .NET regular expressions, with ^ and $ matching at each line; as in the
 * IDE, a match stays within a line unless the pattern names a line break, so there \s is a line's
 * white space (space, tab, form feed, vertical tab), not a line break.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using EnvDTE;

namespace VisualStudio
{
	public class TextBuffer
	{
		public readonly string FilePath;
		public string Text;
		public int Version;
		private readonly List<PointModel> mPoints = new List<PointModel>();

		/// <summary>
		/// Raised after every change, for the editor showing the file.
		/// </summary>
		public event EventHandler Changed;

		public TextBuffer(string sFilePath)
		{
			FilePath = sFilePath;
			Text = File.Exists(sFilePath) ? File.ReadAllText(sFilePath).Replace("\r\n", "\n") : "";
		}

		public void Track(PointModel oPoint)
		{
			lock (mPoints)
				mPoints.Add(oPoint);
		}

		/// <summary>
		/// Replaces length characters at index (0-based) by text; points after the range move
		/// with it, points inside go to its start. The file is written at once.
		/// </summary>
		public void Replace(int index, int length, string sText)
		{
			sText = sText.Replace("\r\n", "\n");
			Text = Text.Substring(0, index) + sText + Text.Substring(index + length);
			Version++;
			lock (mPoints)
				foreach (PointModel oPoint in mPoints)
				{
					if (oPoint.Index >= index + length)
						oPoint.Index += sText.Length - length;
					else if (oPoint.Index > index)
						oPoint.Index = index;
				}
			File.WriteAllText(FilePath, Text);
			if (Changed != null)
				Changed(this, EventArgs.Empty);
		}

		/// <summary>
		/// Takes the text typed in the editor.
		/// </summary>
		public void SetText(string sText)
		{
			Replace(0, Text.Length, sText);
		}
	}

	/// <summary>
	/// A position in a buffer: a TextPoint, an EditPoint or a VirtualPoint, by ComType.
	/// </summary>
	public class PointModel : Model
	{
		public readonly TextBuffer Buffer;
		public int Index;
		private readonly Type mComType;
		/// <summary>
		/// The document whose editor TryToShow scrolls; null for a file not open.
		/// </summary>
		public DocumentModel Document;

		public PointModel(TextBuffer oBuffer, int index, Type oComType)
		{
			Buffer = oBuffer;
			Index = Math.Max(0, Math.Min(index, oBuffer.Text.Length));
			mComType = oComType;
			oBuffer.Track(this);
		}

		public override Type ComType { get { return mComType; } }

		public int AbsoluteCharOffset { get { return Index + 1; } }

		public PointModel CreateEditPoint()
		{
			return new PointModel(Buffer, Index, typeof(EditPoint)) { Document = Document };
		}

		public void StartOfDocument() { Index = 0; }
		public void EndOfDocument() { Index = Buffer.Text.Length; }
		public void MoveToAbsoluteOffset(int offset) { Index = Math.Max(0, Math.Min(offset - 1, Buffer.Text.Length)); }
		public void MoveToPoint(object oPoint) { Index = ((PointModel)oPoint).Index; }

		/// <summary>
		/// The end of a range given as a point or as a count of characters from here.
		/// </summary>
		private int EndOf(object oPointOrCount)
		{
			PointModel oPoint = oPointOrCount as PointModel;
			int iEnd = oPoint != null ? oPoint.Index : Index + Convert.ToInt32(oPointOrCount);
			return Math.Max(0, Math.Min(iEnd, Buffer.Text.Length));
		}

		public string GetText(object oPointOrCount)
		{
			int iEnd = EndOf(oPointOrCount);
			return Buffer.Text.Substring(Math.Min(Index, iEnd), Math.Abs(iEnd - Index));
		}

		public void Insert(string sText)
		{
			int iAt = Index;
			Buffer.Replace(iAt, 0, sText);
			Index = iAt + sText.Replace("\r\n", "\n").Length;
		}

		public void Delete(object oPointOrCount)
		{
			int iEnd = EndOf(oPointOrCount);
			Buffer.Replace(Math.Min(Index, iEnd), Math.Abs(iEnd - Index), "");
		}

		public void ReplaceText(object oPointOrCount, string sText, int flags)
		{
			int iStart = Math.Min(Index, EndOf(oPointOrCount));
			Buffer.Replace(iStart, Math.Abs(EndOf(oPointOrCount) - Index), sText);
			Index = iStart;
		}

		/// <summary>
		/// Looks for the pattern from here on: on a match this point moves to its start and
		/// endPoint to its end.
		/// </summary>
		public bool FindPattern(string sPattern, int flags, ref object oEndPoint, ref object oTags)
		{
			if ((flags & (int)vsFindOptions.vsFindOptionsRegularExpression) == 0)
				sPattern = Regex.Escape(sPattern);
			else
				sPattern = Regex.Replace(sPattern, @"(?<!\\)((?:\\\\)*)\\s", @"$1[ \t\f\v]");
			RegexOptions eOptions = RegexOptions.Multiline;
			if ((flags & (int)vsFindOptions.vsFindOptionsMatchCase) == 0)
				eOptions |= RegexOptions.IgnoreCase;

			Match oMatch = new Regex(sPattern, eOptions).Match(Buffer.Text, Index);
			if (!oMatch.Success)
				return false;

			Index = oMatch.Index;
			if (oEndPoint == null)
				oEndPoint = CreateEditPoint();
			((PointModel)oEndPoint).Index = oMatch.Index + oMatch.Length;
			return true;
		}

		public bool TryToShow(vsPaneShowHow eHow, object oPointOrCount)
		{
			if (Document != null)
				Document.Select(Index, Index);
			return true;
		}
	}

	/// <summary>
	/// The selection of an open document: an anchor and an active end.
	/// </summary>
	public class SelectionModel : Model
	{
		private readonly DocumentModel mDocument;
		public int Anchor;
		public int Active;

		public SelectionModel(DocumentModel oDocument)
		{
			mDocument = oDocument;
		}

		public override Type ComType { get { return typeof(TextSelection); } }

		private string Text_ { get { return mDocument.Buffer.Text; } }

		public string Text
		{
			get { return Text_.Substring(Math.Min(Anchor, Active), Math.Abs(Active - Anchor)); }
		}

		public PointModel ActivePoint
		{
			get { return new PointModel(mDocument.Buffer, Active, typeof(VirtualPoint)) { Document = mDocument }; }
		}

		private void MoveTo(int index, bool bExtend)
		{
			Active = Math.Max(0, Math.Min(index, Text_.Length));
			if (!bExtend)
				Anchor = Active;
			mDocument.Show();
		}

		private static bool IsWord(char c)
		{
			return char.IsLetterOrDigit(c) || c == '_';
		}

		/// <summary>
		/// To the start of the word before the caret, as the editor's Ctrl+Left.
		/// </summary>
		public void WordLeft(bool bExtend, int count)
		{
			int i = Active;
			for (int n = 0; n < count; n++)
			{
				while (i > 0 && !IsWord(Text_[i - 1]))
					i--;
				while (i > 0 && IsWord(Text_[i - 1]))
					i--;
			}
			MoveTo(i, bExtend);
		}

		/// <summary>
		/// To the end of the word after the caret, as the editor's Ctrl+Shift+Right selects it.
		/// </summary>
		public void WordRight(bool bExtend, int count)
		{
			int i = Active;
			for (int n = 0; n < count; n++)
			{
				while (i < Text_.Length && IsWord(Text_[i]))
					i++;
				while (i < Text_.Length && Text_[i] == ' ')
					i++;
			}
			MoveTo(i, bExtend);
		}

		public void MoveToAbsoluteOffset(int offset, bool bExtend)
		{
			MoveTo(offset - 1, bExtend);
		}

		public void MoveToPoint(object oPoint, bool bExtend)
		{
			MoveTo(((PointModel)oPoint).Index, bExtend);
		}

		public void SelectLine()
		{
			int iStart = Text_.LastIndexOf('\n', Math.Max(0, Active - 1)) + 1;
			if (Active == 0)
				iStart = 0;
			int iEnd = Text_.IndexOf('\n', Active);
			iEnd = iEnd == -1 ? Text_.Length : iEnd + 1;
			Anchor = iStart;
			MoveTo(iEnd, true);
		}
	}
}
