/*
 * Keeps the automation object passed to its public constructor for derived classes; Exec returns
 * true.
 */
using System.Windows.Forms;
using EnvDTE;

namespace ArxAddInWiz7
{
	public class CodeGallery
	{
		protected _DTE devenv;

        protected CodeGallery()
        {
        }

		public CodeGallery(_DTE devenvObj)
		{
			devenv = devenvObj;
		}

		public bool Exec( object varIn, object varOut  )
		{
            return true;
		}
	}
}
