/*
 * The in-place editor of OptionsControlTreeView: Enter keeps the value and Escape drops it, both
 * by moving the focus back to the tree; losing the focus hides the box and, unless Escape was
 * pressed, saves the value through the tree's SaveText.
 */
using System;
using System.Windows.Forms;

namespace ArxAddInWiz7
{
	public class OptionsControlTextBoxCtrl : TextBox
	{
		private bool	validEntry ;

		public OptionsControlTextBoxCtrl() {}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			validEntry = true ;
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e) ;
			Hide () ;
			if (validEntry)
			{
				((OptionsControlTreeView) Parent).SaveText (Text) ;
			}
		}

		public override bool PreProcessMessage(ref Message msg)
		{
			if (msg.Msg == 0x0100) // WM_KEYDOWN
			{
				if (((int) msg.WParam == 13) || // VK_RETURN
					((int) msg.WParam == 27))   // VK_ESCAPE
				{
					if ((int) msg.WParam == 27)
					{
						validEntry = false ;
					}
					Parent.Focus () ;
					return true ;
				}
			}
			return (base.PreProcessMessage(ref msg));
		}
	}
}
