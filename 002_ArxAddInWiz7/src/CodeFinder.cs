/*
 * Keeps the automation object passed to its public constructor for derived classes; Exec returns
 * true.
 */
using EnvDTE;
using System.Windows.Forms;

namespace ArxAddInWiz7
{
	public class CodeFinder 
	{
		protected _DTE devenv;

        protected CodeFinder()
        {
        }

		public CodeFinder( _DTE devenvObj )
		{
			devenv = devenvObj;
		}

		public bool Exec( object varIn, object varOut  )
		{
            return true;
		}
	}
}
