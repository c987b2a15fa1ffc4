/*
 * Holds the command and symbol definitions of one C++ project file, read from registration macros
 * in its text, and writes changes back into that file. LoadDefinitions must run first: it reads
 * the application class name from the IMPLEMENT_ARX_ENTRYPOINT macro and gathers the ACED_* macro
 * lines through CollectDefinitions. It passes each line to ParseDefinition, which files ARX
 * commands under ArxCmdGroup objects and ADS entries as ArxAdsData. The state flags on each entry
 * (New, Deleted, Renamed, Remapped, Modified) then drive ImplementDefinitions, which inserts,
 * deletes or rewrites macro lines and handler functions and reports warnings in a single message
 * box.
 */
using System;
using System.Collections;

namespace ArxAddInWiz7
{
	public class ArxCmdDefs
	{
		public string projectName;
		/// <summary>
		/// The application class that LoadDefinitions found in this project's file.
		/// ImplementDefinitions depends on it.
		/// </summary>
		public string appClassName;		
		public EnvDTE.Project project;
		/// <summary>
		/// ArxCmdGroup objects, each owning its commands; ParseDefinition reuses an existing group
		/// of the same name instead of adding a second one.
		/// </summary>
		public ArrayList arxCommandGroups;
		/// <summary>
		/// Flat list of ArxAdsData; ParseDefinition appends without a duplicate check, so a symbol
		/// defined twice in the file appears twice.
		/// </summary>
		public ArrayList adsSymbols;
		public ArxCmdDefs()
		{
			arxCommandGroups = new ArrayList();
			adsSymbols = new ArrayList();
		}

		/// <summary>
		/// Stops at the first dirty group or symbol; with both lists empty the result is false.
		/// </summary>
		public bool IsDirty()
		{
			IEnumerator myEnumerator = arxCommandGroups.GetEnumerator();
			while ( myEnumerator.MoveNext() )
			{
				ArxCmdGroup acmd = (ArxCmdGroup) myEnumerator.Current;
				if (acmd.IsDirty()) return true;
			}
			
			myEnumerator = adsSymbols.GetEnumerator();
			while ( myEnumerator.MoveNext() )
			{
				ArxAdsData adsSymb = (ArxAdsData) myEnumerator.Current;
				if (adsSymb.IsDirty()) return true;
			}
		
			return false;
		}

		#region Finders
		/// <summary>
		/// Exact, case-sensitive comparison; returns the first match or null.
		/// </summary>
		public ArxCmdGroup FindGroup(string grpName)
		{
			IEnumerator myEnumerator = arxCommandGroups.GetEnumerator();
			while ( myEnumerator.MoveNext() )
			{
				ArxCmdGroup acmd = (ArxCmdGroup) myEnumerator.Current;
				if (acmd.name == grpName) return acmd;
			}
			
			return null;
		}
		public ArxAdsData FindAdsSymbol(string symbolName)
		{
			IEnumerator myEnumerator = adsSymbols.GetEnumerator();
			while ( myEnumerator.MoveNext() )
			{
				ArxAdsData adsSymb = (ArxAdsData) myEnumerator.Current;
				if (adsSymb.symbolName == symbolName) return adsSymb;
			}
			
			return null;
		}
		#endregion
		#region Lists
		/// <summary>
		/// Appends to the caller's list without clearing it, so the returned count includes entries
		/// that were already there, not only the commands added.
		/// </summary>
		public int GetArxCommandList(ref ArrayList list,bool bIncludeDeletedCmd)
		{
			// Parcourt les groupes de commande
			IEnumerator myEnumerator = arxCommandGroups.GetEnumerator();
			while ( myEnumerator.MoveNext() )
			{
				// Récupère la définition du groupe accessible
				ArxCmdGroup acmd = (ArxCmdGroup) myEnumerator.Current;
				// Récupère les commandes de ce groupe dans une liste unique
				acmd.GetCommandList(ref list,bIncludeDeletedCmd);
			}
			return list.Count;
		}

		public int GetAdsSymbolList(ref ArrayList list,bool bIncludeDeletedSymb)
		{

			// Parcourt les symboles ADS
			IEnumerator myEnumerator = adsSymbols.GetEnumerator();
			while ( myEnumerator.MoveNext() )
			{
				ArxAdsData adsSymb = (ArxAdsData) myEnumerator.Current;
				// A symbol is kept when its Deleted bit is clear, or for every symbol when
				// bIncludeDeletedSymb is true.
				if ((adsSymb.cmdState & ArxAdsData.CommandState.Deleted)==0 || bIncludeDeletedSymb) list.Add(adsSymb);
			}
			return list.Count;
		}
		#endregion
		#region Code Analysis
		/// <summary>
		/// Returns every line consisting only of the key followed by a parenthesised argument list,
		/// joined with newlines. The arguments may contain only letters, digits, underscores,
		/// whitespace, commas and '|', so a macro whose arguments hold any other character is not
		/// collected. Newlines are allowed inside the parentheses, so one match can span several
		/// lines.
		/// </summary>
		protected string CollectDefinitions(string key, Microsoft.VisualStudio.VCCodeModel.VCFileCodeModel fileCode)
		{
			string retVal="";
			EnvDTE.TextRanges tr=null;
			EnvDTE.EditPoint startPoint = fileCode.StartPoint.CreateEditPoint();
			EnvDTE.EditPoint endPoint 	= fileCode.EndPoint.CreateEditPoint();

			while (startPoint.FindPattern(	"^\\s*"+key+"\\s*\\([a-zA-Z0-9_ \\f\\n\\r\\t\\v,|]*\\)\\s*$", (int)EnvDTE.vsFindOptions.vsFindOptionsRegularExpression,ref endPoint,ref tr))
			{
				retVal += startPoint.GetText(endPoint)+"\n";
				// Advancing past the match is what ends the loop; without it FindPattern would
				// keep returning the same range.
				startPoint.MoveToAbsoluteOffset(endPoint.AbsoluteCharOffset);
			}
			return retVal;
		}
		/// <summary>
		/// Splits on '(', ')' and ',' and trims each piece. For example,
		/// "ACED_ARXCOMMAND_ENTRY_AUTO(CMyApp, MyGroup, Cmd1, Loc1, ACRX_CMD_TRANSPARENT, NULL)"
		/// yields macro, class, group, international name, localized name, flags and UI context at
		/// indexes 0 to 6. The text after the final ')' trims to empty, which ends the loop.
		/// </summary>
		protected System.Object ParseDefinition(string text)
		{
			ArrayList cmdDef = new ArrayList();
			char[] brackets = {')','(',','};
			text = text.Trim();

			while (text.Length>0)
			{
				int pos = text.IndexOfAny(brackets);
				// A piece with no delimiter left is the last item, and the text is then emptied.
				if (pos == -1) cmdDef.Add(text);
				else cmdDef.Add(text.Substring(0,pos).Trim());

				text = (pos == -1) ? "" : text.Substring(pos+1).Trim();
			}
			System.Array defitems = System.Array.CreateInstance( typeof ( System.String ), cmdDef.Count );
			cmdDef.CopyTo (defitems);

			// The first item selects the macro kind; text that trims to empty leaves the array
			// empty, and GetValue(0) throws.
			switch ((string)defitems.GetValue(0))
			{
				// Command definition
				case "ACED_ARXCOMMAND_ENTRY_AUTO":
				    // Index 2 is the group name; the class name at index 1 is not used here.
				    ArxCmdGroup acg = FindGroup((string)defitems.GetValue(2));
					if (acg == null)
					{
						acg = new ArxCmdGroup(this);
						acg.name = (string)defitems.GetValue(2);
    					arxCommandGroups.Add(acg);
					}
					ArxCmdData theCmd;
    				theCmd = acg.AddCommand(defitems);
    				return theCmd;

				// Ads Symbol/Command definition
				case "ACED_ADSSYMBOL_ENTRY_AUTO":
				// Both ADS macro forms share one parser and are stored in the same list.
				case "ACED_ADSCOMMAND_ENTRY_AUTO":
					ArxAdsData adsSymb = new ArxAdsData(this);
					adsSymb.ParseDefinition(defitems);
					adsSymbols.Add(adsSymb);
					return adsSymb;

				// Anything else
				default:
					break;
			}
			// Unrecognised macros store nothing and return null.
			return null;
		}
		public bool LoadDefinitions(EnvDTE.ProjectItem file)
		{
			// VC Code Model
			Microsoft.VisualStudio.VCCodeModel.VCFileCodeModel fileCode = (Microsoft.VisualStudio.VCCodeModel.VCFileCodeModel) file.FileCodeModel;

			// Text Extractor in the file
			EnvDTE.EditPoint startPoint = fileCode.StartPoint.CreateEditPoint();
			EnvDTE.EditPoint endPoint 	= fileCode.EndPoint.CreateEditPoint();
			EnvDTE.TextRanges tr=null;

			// Extract Class name
			bool bClassFound = startPoint.FindPattern( 	"^\\s*IMPLEMENT_ARX_ENTRYPOINT\\s*\\(\\s*[a-zA-Z_]*[a-zA-Z0-9_]*\\s*\\)\\s*$", 
														(int)EnvDTE.vsFindOptions.vsFindOptionsRegularExpression,
														ref endPoint, ref tr);
			// Without the entry-point macro nothing is parsed and both lists stay as they were.
			if ( !bClassFound)
			{
				System.Windows.Forms.MessageBox.Show("Project not generated with .NET Wizard!","");
				return false;
			}
			// Example: "IMPLEMENT_ARX_ENTRYPOINT(CMyApp)" gives "CMyApp)" after the '(' and then
			// "CMyApp" before the ')'.
			appClassName = startPoint.GetText(endPoint);
			appClassName = appClassName.Substring(appClassName.IndexOf('(')+1);
			appClassName = appClassName.Substring(0,appClassName.IndexOf(')'));
			appClassName = appClassName.Trim();

			// Extracts commands definitions
			string command = CollectDefinitions("ACED_ARXCOMMAND_ENTRY_AUTO",fileCode);
			string symbol  = CollectDefinitions("ACED_ADSSYMBOL_ENTRY_AUTO" ,fileCode);
			string command2= CollectDefinitions("ACED_ADSCOMMAND_ENTRY_AUTO",fileCode);
			// Definitions are concatenated by kind (ARX commands, then ADS symbols, then ADS
			// commands), so the list order follows the kind before it follows file order.
			string commands = command+symbol+command2;
			commands = commands.Trim();

			// Parse all stored definition
			while ( commands.Length > 0 )
			{
				int idx = commands.IndexOf('\n');
				if ( commands.Substring(0,2) == "//" )
				{
					// Comment line - Parse next line
					if ( idx == -1 ) break; else commands = commands.Substring(idx+1).Trim();
				}
				else if ( commands.Substring(0,2) == "/*" )
				{
					// Comment block - Seek end of comment block
					idx = commands.IndexOf("*/");
					commands = commands.Substring(idx+1).Trim();
				}
				else
				{
					// Command definition - Parse & store definition
					string cmd = commands;
					if ( idx != -1 ) 
					{
						// The slice keeps its trailing newline; ParseDefinition trims it away.
						cmd = commands.Substring(0,idx+1);
						commands = commands.Substring(idx+1).Trim();
					}
					else
						commands = "";
					ParseDefinition(cmd);
				}
			}
			return true;
		}
		/// <summary>
		/// Relies on appClassName having been set by LoadDefinitions. Both passes include deleted
		/// entries. A new entry that was also deleted produces no code. A new entry that was not
		/// deleted gets its macro appended at the end of the file and a handler added to the
		/// application class. An existing entry is looked up by its original names and then
		/// deleted, renamed or rewritten in place.
		/// </summary>
		public void ImplementDefinitions(EnvDTE.ProjectItem file)
		{
			string warningMsg = "";
			
			// VC Code Model
			Microsoft.VisualStudio.VCCodeModel.VCFileCodeModel fileCode = (Microsoft.VisualStudio.VCCodeModel.VCFileCodeModel) file.FileCodeModel;

			// Text Extractor in the file
			EnvDTE.EditPoint startPoint = fileCode.StartPoint.CreateEditPoint();
			EnvDTE.EditPoint endPoint 	= fileCode.EndPoint.CreateEditPoint();
			EnvDTE.TextRanges tr=null;

			// Text Extractor for the class
			Microsoft.VisualStudio.VCCodeModel.VCCodeClass appClass = (Microsoft.VisualStudio.VCCodeModel.VCCodeClass) fileCode.Classes.Item(appClassName);
			
			// It looks for commands in the current project
			ArrayList commandList = new ArrayList();
			GetArxCommandList(ref commandList,true);
			for (int i=0; i<commandList.Count; i++)
			{
				ArxCmdData acmd= ((ArxCmdData) commandList[i]);

				// A command created by this session
				if ((acmd.cmdState & ArxCmdData.CommandState.New) == ArxCmdData.CommandState.New)
				{
					// Not deleted: Create Code
					if ((acmd.cmdState & ArxCmdData.CommandState.Deleted)==0)
					{
						// a- Insert Prototype
						startPoint.EndOfDocument();
						startPoint.Insert(acmd.ImplCommandMacro(appClassName)+"\r\n");
						
						// b- Insert Definition
						acmd.ImplCommandHandler(appClass);
					}
				}
				else
				{
					// Every search restarts at the top because the previous search or edit moved
					// startPoint. The pattern uses orgGroup and orgInternationalName, so a renamed
					// command is still found under its old macro. Those names are inserted into
					// the pattern as they are.
					startPoint.StartOfDocument();
					// Definition can exist a priori
					
					// a- Locate prototype
					bool bFound=startPoint.FindPattern( "^\\s*ACED_ARXCOMMAND_ENTRY_AUTO\\s*\\(("+ appClassName+")\\s*,[ \\t\\n\\r\\f\\v]*("+acmd.orgGroup.name+")\\s*,[ \\t\\n\\r\\f\\v]*("+acmd.orgInternationalName+")\\s*,\\s*[a-zA-Z_]*[a-zA-Z0-9_ \\f\\n\\r\\t\\v,|]*\\)\\s*$",
														(int)EnvDTE.vsFindOptions.vsFindOptionsRegularExpression,
						ref endPoint,ref tr);
														
					// If no matching macro line is found, the command is left alone and no warning
					// is added.
					if (bFound)
					{
						if ((acmd.cmdState & ArxCmdData.CommandState.Deleted) == ArxCmdData.CommandState.Deleted)
						{
							// Only the macro line is removed; the handler function stays in the
							// class, which is why the warning is added.
							startPoint.Delete(endPoint);
							warningMsg +="\nFunction "+appClassName+"::"+
										   acmd.orgGroup.name+acmd.orgInternationalName+
										   " has been left in your project!\nPlease remove it if accurate.";
						}
						else
						{
							// Renamed command has to be reloacated
							if ( ((acmd.cmdState & ArxCmdData.CommandState.Renamed)==ArxCmdData.CommandState.Renamed) || ((acmd.cmdState & ArxCmdData.CommandState.Remapped)==ArxCmdData.CommandState.Remapped) )
							{
								// Rewrites the matched macro range with the current names and
								// flags before the handler function is renamed to match.
								startPoint.ReplaceText(endPoint,acmd.ImplCommandMacro(appClassName),(int)EnvDTE.vsFindOptions.vsFindOptionsFromStart);
								try
								{
									// The handler name is the group name joined to the
									// international name, e.g. "MyGroup" + "Cmd1" gives
									// "MyGroupCmd1". Item throws when no function has that name,
									// and the catch then generates a new handler.
									Microsoft.VisualStudio.VCCodeModel.VCCodeFunction vcFn = (Microsoft.VisualStudio.VCCodeModel.VCCodeFunction) (appClass.Functions.Item(acmd.orgGroup.name+acmd.orgInternationalName));
									vcFn.Comment = "----- "+acmd.group.name+"."+acmd.internationalName+" command";
									vcFn.Name    =     (acmd.group.name+acmd.internationalName);
								}
								catch
								{
									warningMsg +="\nFunction "+appClassName+"::"+
										acmd.orgGroup.name+acmd.orgInternationalName+
										" wasn't found!\nA new function named "+acmd.group.name+acmd.internationalName+" has been implemented to replace it.";
									acmd.ImplCommandHandler(appClass);
								}
							}
							// Modified commands have to be updated
							if ( (acmd.cmdState & ArxCmdData.CommandState.Modified) == ArxCmdData.CommandState.Modified)
							{
								// Modified only regenerates the macro line; the handler body is
								// not touched.
								startPoint.ReplaceText(endPoint,acmd.ImplCommandMacro(appClassName),(int)EnvDTE.vsFindOptions.vsFindOptionsFromStart);
							}
						}
					}
				}
			}
			

			// It looks for symbols in the current project
			commandList = new ArrayList();
			// The symbol pass mirrors the command pass, with three differences: an entry is
			// searched under either ADS macro, handler names use the "ads_" prefix, and there is
			// no Remapped state.
			GetAdsSymbolList(ref commandList,true);
			for (int i=0; i< commandList.Count; i++)
			{
				ArxAdsData acmd= ((ArxAdsData) commandList[i]);

				// A command created by this session
				if ((acmd.cmdState & ArxAdsData.CommandState.New) == ArxAdsData.CommandState.New)
				{
					// Not deleted: Create Code
					if ((acmd.cmdState & ArxAdsData.CommandState.Deleted)==0)
					{
						// a- Insert Prototype
						startPoint.EndOfDocument();
						startPoint.Insert(acmd.ImplCommandMacro(appClassName)+"\r\n");
						
						// b- Insert Definition
						acmd.ImplCommandHandler(appClass);
					}
				}
				else
				{
					startPoint.StartOfDocument();
					// Definition can exist a priori
					
					// a- Locate prototype
					bool bFound=startPoint.FindPattern( "^\\s*ACED_ADSSYMBOL_ENTRY_AUTO\\s*\\(("+ appClassName+")\\s*,[ \\t\\n\\r\\f\\v]*("+acmd.orgSymbolName+")\\s*,[ \\t\\n\\r\\f\\v]*(true|false)\\s*\\)\\s*$",
														(int)EnvDTE.vsFindOptions.vsFindOptionsRegularExpression,
														ref endPoint,ref tr);
					// The command form is tried only when the symbol form did not match.
					if ( !bFound )
						bFound=startPoint.FindPattern( "^\\s*ACED_ADSCOMMAND_ENTRY_AUTO\\s*\\(("+ appClassName+")\\s*,[ \\t\\n\\r\\f\\v]*("+acmd.orgSymbolName+")\\s*,[ \\t\\n\\r\\f\\v]*(true|false)\\s*\\)\\s*$",
														(int)EnvDTE.vsFindOptions.vsFindOptionsRegularExpression,
						ref endPoint,ref tr);
														
					if (bFound)
					{
						if ((acmd.cmdState & ArxAdsData.CommandState.Deleted) == ArxAdsData.CommandState.Deleted)
						{
							startPoint.Delete(endPoint);
							warningMsg +="\nFunction "+appClassName+"::ads_"+
								acmd.orgSymbolName+
								" has been left in your project!\nPlease remove it if accurate.";
						}
						else
						{
							// Renamed command has to be reloacated
							if ( ((acmd.cmdState & ArxAdsData.CommandState.Renamed)==ArxAdsData.CommandState.Renamed))
							{
								startPoint.ReplaceText(endPoint,acmd.ImplCommandMacro(appClassName),(int)EnvDTE.vsFindOptions.vsFindOptionsFromStart);
								try
								{
									// Symbol handlers are named "ads_" plus the symbol name, e.g.
									// "ads_foo" for symbol "foo".
									Microsoft.VisualStudio.VCCodeModel.VCCodeFunction vcFn = (Microsoft.VisualStudio.VCCodeModel.VCCodeFunction) (appClass.Functions.Item("ads_"+acmd.orgSymbolName));
									vcFn.Comment = "----- ads_"+acmd.symbolName+" command";
									vcFn.Name    = "ads_"+acmd.symbolName;
								}
								catch
								{
									warningMsg +="\nFunction "+appClassName+"::ads_"+
										acmd.orgSymbolName+
										" wasn't found!\nA new function named ads_"+acmd.symbolName+" has been implemented to replace it.";
									acmd.ImplCommandHandler(appClass);
								}
							}
							// Modified commands have to be updated
							if ( (acmd.cmdState & ArxAdsData.CommandState.Modified) == ArxAdsData.CommandState.Modified)
							{
								startPoint.ReplaceText(endPoint,acmd.ImplCommandMacro(appClassName),(int)EnvDTE.vsFindOptions.vsFindOptionsFromStart);
							}
						}
					}
				}
			}

			// Displays resume of important stuff
			if ( warningMsg != "") System.Windows.Forms.MessageBox.Show(warningMsg,"");
		}
		#endregion
	}
}
