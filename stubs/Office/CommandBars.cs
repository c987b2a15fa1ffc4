/*
 * Stand-in for the Office command-bar interop types (office.dll, namespace Microsoft.Office.Core),
 * which no package registry serves. Only the members the add-ins call are declared; the host (the
 * IDE, here its stand-in) hands in the objects behind them.
 */
using System.Collections;

namespace Microsoft.Office.Core
{
	public enum MsoBarProtection
	{
		msoBarNoProtection = 0,
		msoBarNoCustomize = 1,
		msoBarNoResize = 2,
		msoBarNoMove = 4,
		msoBarNoChangeVisible = 8,
		msoBarNoChangeDock = 16,
		msoBarNoVerticalDock = 32,
		msoBarNoHorizontalDock = 64
	}

	public enum MsoBarPosition
	{
		msoBarLeft = 0,
		msoBarTop = 1,
		msoBarRight = 2,
		msoBarBottom = 3,
		msoBarFloating = 4,
		msoBarPopup = 5,
		msoBarMenuBar = 6
	}

	public enum MsoButtonStyle
	{
		msoButtonAutomatic = 0,
		msoButtonIcon = 1,
		msoButtonCaption = 2,
		msoButtonIconAndCaption = 3
	}

	/// <summary>All command bars of the host, by index or by name.</summary>
	public interface _CommandBars : IEnumerable
	{
		CommandBar this[object Index] { get; }
	}

	/// <summary>A toolbar or menu: its name, docking and position, and its controls.</summary>
	public interface CommandBar
	{
		string Name { get; }
		MsoBarProtection Protection { get; set; }
		MsoBarPosition Position { get; set; }
		int Left { get; set; }
		int Top { get; set; }
		int RowIndex { get; set; }
		CommandBarControls Controls { get; }
	}

	/// <summary>The controls of one command bar.</summary>
	public interface CommandBarControls : IEnumerable
	{
		int Count { get; }
	}

	/// <summary>A control placed on a command bar.</summary>
	public interface CommandBarControl
	{
		string Caption { get; set; }
		string TooltipText { get; set; }
	}

	/// <summary>A button control, with its style and picture.</summary>
	public interface CommandBarButton : CommandBarControl
	{
		MsoButtonStyle Style { get; set; }
		stdole.IPictureDisp Picture { get; set; }
	}
}
