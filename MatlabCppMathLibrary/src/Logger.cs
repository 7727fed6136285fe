/*
 * Appends timestamped lines to a log.txt file in the assembly's own directory, using two levels
 * that differ only in their tag. Each call opens the file, appends one line and closes it again.
 * Any I/O error is swallowed, so logging never throws back into the caller.
 */
using System;
using System.IO;
using System.Reflection;

namespace MatlabCppMathLibrary
{
	public static class Logger
	{
		// Returns the directory of this Assembly
		private static string AssemblyDirectory()
		{
			// CodeBase is a URI string, and LocalPath turns it into an ordinary file system path
			// before the directory part is taken.
			string path = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath;

			return Path.GetDirectoryName(path);
		}

		private static bool CanWrite(string path)
		{
			return true;
		}

		public static void LogInfo(string text)
        {
			if (!CanWrite(LogFile))
			{
				return;
			}

			try
            {
				using (StreamWriter streamWriter = File.AppendText(LogFile))
                {
					// A line reads as short date, long time, tag, then text; "INFO " is padded
					// with a space so that it lines up with "ERROR".
					streamWriter.Write(string.Format("{0} {1} [INFO ] {2}{3}",
						DateTime.Now.ToShortDateString(),
						DateTime.Now.ToLongTimeString(),
						text,
						Environment.NewLine));
                }
            }
			catch
			{
			}
        }

        public static void LogError(string text)
        {
			if (!CanWrite(LogFile))
			{
				return;
			}

			try
            {
				using (StreamWriter streamWriter = File.AppendText(LogFile))
                {
					streamWriter.Write(string.Format("{0} {1} [ERROR] {2}{3}",
						DateTime.Now.ToShortDateString(),
						DateTime.Now.ToLongTimeString(),
						text,
						Environment.NewLine));
                }
            }
			catch
			{
			}
        }

        // File location for the log file
        public static string LogFile
        {
            get
            {
				return Path.Combine(AssemblyDirectory(), "log.txt");
			}
        }
	}
}
