/*
 * Test helper: what native code (the Windows calls' stand-in) prints while an action runs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Tests
{
	public static class NativeOutput
	{
		[DllImport("libc")]
		private static extern int dup(int fd);
		[DllImport("libc")]
		private static extern int dup2(int fd, int fd2);

		public static string Capture(Action oAction)
		{
			string sFile = Path.GetTempFileName();
			using (FileStream oFile = new FileStream(sFile, FileMode.Create))
			{
				// Keeps a copy of descriptor 1 so standard output can be restored even if the
				// action throws.
				int iSaved = dup(1);
				// Points descriptor 1 at the temporary file, so native writes to standard output
				// land there.
				dup2((int)oFile.SafeFileHandle.DangerousGetHandle(), 1);
				try
				{
					oAction();
				}
				finally
				{
					dup2(iSaved, 1);
				}
			}
			// Read after the stream is closed and standard output restored.
			string sText = File.ReadAllText(sFile);
			File.Delete(sFile);
			return sText;
		}
	}
}
