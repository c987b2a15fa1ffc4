/*
 * Edits a settings tree in place. Clicking a node that is already selected overlays a borderless
 * text box on it, but only for "Name = Value" nodes. SaveText then writes the new value into the
 * node label and into the XML settings store, at a path built from the node's ancestors. Mouse
 * down arms the edit and mouse up confirms it on the same node, so a click that only selects a
 * node does not start editing.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ArxAddInWiz7
{
    public class OptionsControlTreeView : TreeView
    {
		/// <summary>
		/// One shared editor control, hidden until EditValue positions it over a node and shows it.
		/// </summary>
		private OptionsControlTextBoxCtrl edit = null;
		/// <summary>
		/// The node being edited; SaveText reads it, so EditValue must have run first.
		/// </summary>
		private TreeNode	itemIndex = null;
		private string		valueName = "";
		/// <summary>
		/// Set in OnMouseDown and consumed in OnMouseUp.
		/// </summary>
		private bool		goEdit = false;
		XmlConfigurator.XmlConfig mConfig = null;

		public OptionsControlTreeView() : base()
		{
			mConfig = new XmlConfigurator.XmlConfig(Connect.AddInCompany, Connect.AddInProductName, Connect.AddInBaseConfigName);

			goEdit = false;

			itemIndex = null;
			edit = new OptionsControlTextBoxCtrl();

			this.SuspendLayout();

			edit.Name               = "edit";
			edit.Parent             = this;
			edit.Location           = new System.Drawing.Point(376, 0);
			edit.AutoSize           = false;
			edit.Size               = new System.Drawing.Size(100, 20);
			edit.TabIndex           = 1;
			edit.Visible            = false;
        
			edit.BorderStyle        = System.Windows.Forms.BorderStyle.None;
			edit.HideSelection      = true;
			edit.Text               = "";
			edit.AcceptsReturn      = true;
			edit.AcceptsTab         = true;

			this.Controls.Add(edit);
			this.ResumeLayout(false);
		}

		protected override void OnMouseDown(MouseEventArgs e) 
		{
			TreeNode item = GetNodeAt(e.X, e.Y);
			
			if ((e.Button == MouseButtons.Left) )
			{
				goEdit = false;
				if (   item != null 
					&& this.SelectedNode != null 
					&& this.SelectedNode == item 
					) 
				{
					goEdit = true;
				}
			}

			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e) 
		{
			base.OnMouseUp(e);
			TreeNode item = GetNodeAt(e.X, e.Y);
			if (   goEdit
				&& item != null
				&& this.SelectedNode != null 
				&& this.SelectedNode == item 
				)
			{
				// Nodes with this gray background are treated as read-only and never open the
				// editor.
				if (item.BackColor != System.Drawing.Color.FromArgb(0xE0, 0xE0, 0xE0))
				{
					EditValue(item);
				}
				goEdit = false;
			}
		}				

		public void EditValue(TreeNode item)
		{
			//  value nodes will have a string of the form "Value Name = Value"
			if (item.Text.IndexOf('=') == -1)
				return;

			// We need to know where in the Tree control the node will be
			itemIndex = item;

			// make sure it is visible
			item.EnsureVisible();

            // Load the value name by picking off the value name from the nodes Label
			valueName = item.Text.Substring(0, item.Text.IndexOf('='));
			// For "Timeout = 30" the name becomes "Timeout" and the edit box receives "30".
			valueName = valueName.Trim();

			// Load the value into the edit box for change
			this.edit.Text = item.Text.Substring(item.Text.IndexOf('=')+1).Trim();

			// Set the edit box to the size of the node
			Rectangle nodeBounds = item.Bounds;
			// The box spans from the node's left edge to the control's right edge, at the node's
			// height.
			this.edit.SetBounds(nodeBounds.X, nodeBounds.Y, Bounds.Width-nodeBounds.X, nodeBounds.Height);

			// Set the limits on text lengths
			this.edit.MaxLength = Int16.MaxValue;

			this.edit.CharacterCasing = CharacterCasing.Normal;
			this.edit.Show();

			this.edit.SelectAll();
			this.edit.Focus();

		}
		public void SaveText(string text)
		{
			itemIndex.Text = valueName + " = " + text;

			// Save the new value
			string path  = ".//"+itemIndex.Parent.FullPath + "/" + valueName;
			// With parent FullPath "A\B" and name "Timeout" this gives ".//A/B/Timeout"; FullPath
			// joins with the tree's path separator, a backslash by default, hence the replace. The
			// edited node must have a parent.
			path = path.Replace('\\','/');
			mConfig.SetValueAt(path, text);
		}
	}
}
