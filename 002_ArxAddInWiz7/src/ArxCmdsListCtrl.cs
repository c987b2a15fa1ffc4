/*
 * The lists of the commands editor, edited in place. A click on a cell of the row that is already
 * selected opens, once the double-click time has passed without a second click, the editor that
 * the column's definition in colsDef names: a text box, a combo with its drop-down list, or a
 * check list placed by CalculateListboxBounds. The editor hides itself when it loses focus and
 * calls SaveText, which writes the text into the cell being edited. A double-click stays the
 * dialog's own.
 */
namespace ArxAddInWiz7
{
	using System;
	using System.Drawing;
	using System.Reflection;
	using System.Windows.Forms;

	public class ArxCmdsListCtrl : ListView
	{
		/// <summary>
		/// One definition per editable column, matched by its colIndex.
		/// </summary>
		public ArxCmdsListCtrlDef[] colsDef;

		private ArxCmdsTextBoxCtrl		textBox;
		private ArxCmdsComboListBoxCtrl	comboListBox;
		private ArxCmdsComboCtrl		comboBox;
		private ArxCmdsCheckListBoxCtrl	checkListBox;
		/// <summary>
		/// Waits for the double-click time before the editor opens.
		/// </summary>
		private Timer					editTimer;

		/// <summary>
		/// The cell being edited; SaveText writes there.
		/// </summary>
		private ListViewItem	editItem;
		private int				editCol;
		/// <summary>
		/// Set in OnMouseDown when the row was already selected, and consumed in OnMouseUp.
		/// </summary>
		private bool			goEdit;
		private bool			bDoubleClicked;

		public ArxCmdsListCtrl()
		{
			textBox = new ArxCmdsTextBoxCtrl();
			textBox.BorderStyle = BorderStyle.None;
			// The drop-down lists are placed for a single-line border around whole rows
			comboListBox = new ArxCmdsComboListBoxCtrl();
			comboListBox.BorderStyle = BorderStyle.FixedSingle;
			comboListBox.IntegralHeight = false;
			comboBox = new ArxCmdsComboCtrl(comboListBox);
			checkListBox = new ArxCmdsCheckListBoxCtrl();
			checkListBox.CheckOnClick = true;
			checkListBox.BorderStyle = BorderStyle.FixedSingle;
			checkListBox.IntegralHeight = false;
			foreach (Control editor in new Control[] { textBox, comboBox, comboListBox, checkListBox })
			{
				editor.Visible = false;
				editor.VisibleChanged += new EventHandler(editor_VisibleChanged);
				Controls.Add(editor);
			}

			editTimer = new Timer();
			editTimer.Interval = SystemInformation.DoubleClickTime;
			editTimer.Tick += new EventHandler(editTimer_Tick);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			ListViewItem item = GetItemAt(e.X, e.Y);
			goEdit = (e.Button == MouseButtons.Left && item != null && item.Selected && SelectedItems.Count == 1);

			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			ListViewItem item = GetItemAt(e.X, e.Y);
			// The second click of a double-click opens no editor
			if (goEdit && item != null && item.Selected && !bDoubleClicked)
			{
				// Deleted rows are grey and read-only
				if (item.BackColor != Color.FromArgb(224, 224, 224))
				{
					editItem = item;
					editCol = ColumnAt(e.X);
					editTimer.Start();
				}
			}
			goEdit = false;
			bDoubleClicked = false;
		}

		protected override void OnDoubleClick(EventArgs e)
		{
			editTimer.Stop();
			bDoubleClicked = true;
			base.OnDoubleClick(e);
		}

		private void editTimer_Tick(object sender, EventArgs e)
		{
			editTimer.Stop();
			EditCell(editItem, editCol);
		}

		/// <summary>
		/// Mono keeps a ListView's own item area above the controls added to it, so a shown
		/// editor's window is raised above it there; Windows needs nothing.
		/// </summary>
		private void editor_VisibleChanged(object sender, EventArgs e)
		{
			Control editor = (Control) sender;
			Type xplatUI = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");
			if (editor.Visible && Type.GetType("Mono.Runtime") != null && xplatUI != null)
				xplatUI.GetMethod("SetZOrder", BindingFlags.NonPublic | BindingFlags.Static)
					.Invoke(null, new object[] { editor.Handle, IntPtr.Zero, true, false });
		}

		/// <summary>
		/// Index of the column under x, -1 past the last one.
		/// </summary>
		private int ColumnAt(int x)
		{
			int left = 0;
			foreach (ColumnHeader col in Columns)
			{
				left += col.Width;
				if (x < left)
					return col.Index;
			}
			return -1;
		}

		/// <summary>
		/// Opens the editor of the column's definition over the cell, loaded with its text.
		/// </summary>
		public void EditCell(ListViewItem item, int col)
		{
			ArxCmdsListCtrlDef def = null;
			if (colsDef != null)
				foreach (ArxCmdsListCtrlDef colDef in colsDef)
					if (colDef.colIndex == col)
						def = colDef;
			if (def == null)
				return;

			editItem = item;
			editCol = col;
			item.EnsureVisible();
			string text = item.SubItems[col].Text;

			Rectangle itemBounds = item.Bounds;
			int left = 0;
			for (int i = 0; i < col; i++)
				left += Columns[i].Width;
			Rectangle cellRect = new Rectangle(itemBounds.Left + left, itemBounds.Top, Columns[col].Width, itemBounds.Height);

			Control editor = null;
			switch (def.colType)
			{
				case ArxCmdsListCtrlDef.ColumnType.Editbox:
					textBox.MaxLength = (def.lengthLimit > 0 ? def.lengthLimit : Int16.MaxValue);
					// Symbol names that are not case-sensitive are kept in lower case
					textBox.CharacterCasing = (def.bCaseSensitive ? CharacterCasing.Normal : CharacterCasing.Lower);
					textBox.Text = text;
					textBox.SetBounds(cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
					textBox.SelectAll();
					editor = textBox;
					break;

				case ArxCmdsListCtrlDef.ColumnType.Combobox:
					comboBox.Items.Clear();
					comboBox.Items.AddRange(def.colValues);
					comboBox.Text = text;
					comboBox.SetBounds(cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
					editor = comboBox;
					break;

				case ArxCmdsListCtrlDef.ColumnType.Checklistbox:
					// The cell holds the flags between brackets joined by " | ", e.g. "A | B"
					string[] flags = text.Split('|');
					checkListBox.Items.Clear();
					foreach (string value in def.colValues)
					{
						bool bChecked = false;
						foreach (string flag in flags)
							if (flag.Trim().Length > 0 && value.EndsWith("[" + flag.Trim() + "]"))
								bChecked = true;
						checkListBox.Items.Add(value, bChecked);
					}
					Rectangle bounds = checkListBox.CalculateListboxBounds(cellRect);
					checkListBox.SetBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
					editor = checkListBox;
					break;
			}

			editor.Show();
			editor.Focus();
		}

		/// <summary>
		/// Called by the editors when they close with a value: writes it into the edited cell.
		/// </summary>
		public void SaveText(string text)
		{
			if (editItem == null)
				return;

			editItem.SubItems[editCol].Text = text;
		}
	}
}
