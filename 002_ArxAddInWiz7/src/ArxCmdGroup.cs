/*
 * A named group of commands that points back to its owning ArxCmdDefs. It creates ArxCmdData
 * entries either with default settings or from a parsed macro argument array, and answers lookup,
 * count and list queries. Both AddCommand overloads return an existing command with the same
 * international name instead of adding one, so names stay unique within a group.
 */
using System;
using System.Collections;

namespace ArxAddInWiz7
{
	public class ArxCmdGroup
	{
		public ArxCmdDefs	cmdDefs;	// Definitions of all Commands
		public string		name;		// Command Group name
		public ArrayList	commands;	// Commands of the group

		protected ArxCmdGroup()
		{
		}
		public ArxCmdGroup(ArxCmdDefs defs)
		{
			cmdDefs = defs;
			commands = new ArrayList();
		}
		/// <summary>
		/// Defaults: transparent, Shared_Write locking, UI context the text "NULL", and state
		/// Normal. The org* fields equal the current values; ImplementDefinitions uses them to find
		/// the entry's existing macro.
		/// </summary>
		public ArxCmdData AddCommand(string intName, string locName)
		{
			ArxCmdData theCmd = FindCommand(intName);
			if (theCmd != null) return theCmd;

			theCmd = new ArxCmdData(this);
			theCmd.group = theCmd.orgGroup = this;
			theCmd.internationalName = theCmd.orgInternationalName = intName;
			theCmd.localizedName = locName;
			theCmd.bApplicationContext = false;
			theCmd.bTransparent = true;
			theCmd.lockMode = ArxCmdData.LockingModeEnum.Shared_Write;
			theCmd.bUndefined = false;
			theCmd.bNoNewStack = false;
			theCmd.bNoMultiple = false;
			theCmd.bNoInternalLock = false;
			theCmd.bUsePickSet = false;
			theCmd.bRedraw = false;
			theCmd.bNoPerspective = false;
			theCmd.bNoTilemode = false;
			theCmd.bNoPaperSpace = false;
			theCmd.bPlotOnly = false;
			theCmd.bNoOem = false;
			theCmd.bInterruptible = false;
			theCmd.bNoHistory = false;
			

			theCmd.uiContext = "NULL";
			theCmd.cmdState = ArxCmdData.CommandState.Normal;
			commands.Add(theCmd);
			return theCmd;
		}
		/// <summary>
		/// Expects the array produced by ArxCmdDefs.ParseDefinition: index 3 international name, 4
		/// localized name, 5 flag expression, 6 UI context.
		/// </summary>
		public ArxCmdData AddCommand(System.Array cmdDef)
		{
			ArxCmdData theCmd;

			theCmd = FindCommand((string)cmdDef.GetValue (3));
			if (theCmd != null) return theCmd;
			theCmd = new ArxCmdData(this);

			theCmd.internationalName = theCmd.orgInternationalName = (string)cmdDef.GetValue (3);
			theCmd.localizedName = (string)cmdDef.GetValue (4);
			// Each flag is detected by a substring search in the flag expression, e.g.
			// "ACRX_CMD_TRANSPARENT | ACRX_CMD_USEPICKSET" sets only bTransparent and bUsePickSet.
			theCmd.bApplicationContext =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_SESSION") != -1;
			theCmd.bTransparent =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_TRANSPARENT") != -1;
			// The lock mode is offset from Shared_Write: one step for a read lock, two for an
			// exclusive lock, and three if both flags appear.
			theCmd.lockMode = ArxCmdData.LockingModeEnum.Shared_Write;
			if (((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_DOCREADLOCK") != -1)
				theCmd.lockMode += 1;
			if (((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_DOCEXCLUSIVELOCK") != -1)
				theCmd.lockMode += 2;
			theCmd.bUndefined =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_UNDEFINED") != -1;
			theCmd.bNoNewStack =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_NONEWSTACK") != -1;
			theCmd.bNoMultiple =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_NOMULTIPLE") != -1;
			theCmd.bNoInternalLock =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_NOINTERNALLOCK") != -1;
			theCmd.bUsePickSet =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_USEPICKSET") != -1;
			theCmd.bRedraw =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_REDRAW") != -1;
			theCmd.bNoPerspective =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_NOPERSPECTIVE") != -1;
			theCmd.bNoTilemode =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_NOTILEMODE") != -1;
			theCmd.bNoPaperSpace =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_NOPAPERSPACE") != -1;
			theCmd.bPlotOnly =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_PLOTONLY") != -1;
			theCmd.bNoOem =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_NOOEM") != -1;
			theCmd.bInterruptible =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_INTERRUPTIBLE") != -1;
			theCmd.bNoHistory =((string)cmdDef.GetValue (5)).IndexOf("ACRX_CMD_NOHISTORY") != -1;
			theCmd.uiContext = (string)cmdDef.GetValue (6);
			theCmd.cmdState = ArxCmdData.CommandState.Normal;
			commands.Add(theCmd);
			return theCmd;
		}
		/// <summary>
		/// Removes the entry outright rather than flagging it Deleted; an unknown name makes
		/// FindCommand return null, and the Remove call then changes nothing.
		/// </summary>
		public void DelCommand (string intName)
		{
			commands.Remove(FindCommand(intName));
		}
		public bool IsDirty()
		{
			IEnumerator myEnumerator = commands.GetEnumerator();
			while ( myEnumerator.MoveNext() )
			{
				ArxCmdData acmd = (ArxCmdData) myEnumerator.Current;
				if (acmd.IsDirty()) return true;
			}
			return false;
		}
		public ArxCmdData FindCommand(string cmdName)
			{
				IEnumerator myEnumerator = commands.GetEnumerator();
				while ( myEnumerator.MoveNext() )
				{
					ArxCmdData acmd = (ArxCmdData) myEnumerator.Current;
					if (acmd.internationalName == cmdName) return acmd;
				}
				return null;
			}
		/// <summary>
		/// Counts entries whose Deleted bit is clear.
		/// </summary>
		public int GetActiveCommandCount()
		{
			int i=0;
			IEnumerator myEnumerator = commands.GetEnumerator();
			while ( myEnumerator.MoveNext() )
			{
				ArxCmdData acmd = (ArxCmdData) myEnumerator.Current;
				if ((acmd.cmdState & ArxCmdData.CommandState.Deleted)==0) i++;
			}
			return i;
		}
		/// <summary>
		/// Appends to the caller's list without clearing it and returns the list's total count.
		/// </summary>
		public int GetCommandList(ref ArrayList list,bool bIncludeDeletedCmd)
		{
			IEnumerator myEnumerator = commands.GetEnumerator();
			while ( myEnumerator.MoveNext() )
			{
				ArxCmdData acmd = (ArxCmdData) myEnumerator.Current;
				if ((acmd.cmdState & ArxCmdData.CommandState.Deleted)==0 || bIncludeDeletedCmd) list.Add(acmd);
			}
			return list.Count;
		}
	}
}
