/*
 * Exposes the functions of a separately built math library to SMath Studio as a plugin. Initialize
 * unpacks embedded runtime files and writes the library DLL beside this assembly when it is
 * missing. It then loads the DLL by reflection, calls its Manager.Initialize and copies
 * Manager.TermsHandled into the list reported to the host. Both evaluation methods match the
 * incoming function term against Manager.TermsHandled by name and argument count, then forward the
 * call to Manager's static method of the same name. The assembly field links these steps: until
 * Initialize loads the library it stays null, and every evaluation returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using MatlabCppMathLibrary.Properties;

namespace MatlabCppMathLibrary
{
	public class Plugin : IPluginLowLevelEvaluation, IPluginMathNumericEvaluation, IPluginHandleEvaluation, IPlugin, IDisposable
	{
        public TermInfo[] TermsHandled
        {
            get
            {
                return termInfo;
            }
        }

        public AssemblyInfo[] Dependences
        {
            get
            {
                return dependences;
            }
        }

		public static string AssemblyDirectory
        {
            get
            {
                string path = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
                return Path.GetDirectoryName(path);
            }
        }

		// Log file name
		public static string LogFile
		{
			get
			{
				return Path.Combine(AssemblyDirectory, "log.txt");
			}
		}

		public static string CppMathLibrary
		{
			get
			{
				// The DLL name follows process bitness, so a 32-bit process gets
				// bin\win32\cppmathlib32.dll. Initialize stops on 64-bit before this path is used.
				return Path.Combine(AssemblyDirectory, string.Format("bin\\win32\\cppmathlib{0}.dll", Is64Bit ? "64" : "32"));
			}
		}

		private static bool Is64Bit
		{
			get
			{
				// An 8-byte pointer means the process runs as 64-bit.
				return Marshal.SizeOf(typeof(IntPtr)) == 8;
			}
		}

		private static bool CanWrite(string path)
        {
			// Demand throws when write access to path is not granted, and any exception here
			// yields false.
			FileIOPermission fileIOPermission = new FileIOPermission(FileIOPermissionAccess.Write, path);
            try
            {
				fileIOPermission.Demand();
				return true;
            }
			catch
            {
				return false;
            }
        }

		/// <summary>
		/// SharpZipLib is loaded from embedded bytes at run time, so its types are reached only
		/// through reflection. Entries already on disk are skipped rather than overwritten. A
		/// failure on one entry is swallowed and extraction goes on with the next; a file that
		/// failed part way is deleted, so the next start writes it again.
		/// </summary>
		public static void Unzip(byte[] ByteArray, string DestPath)
		{
			Assembly assembly = Assembly.Load(Resources.SharpZipLib);
			Type zipInputStreamType = assembly.GetType("ICSharpCode.SharpZipLib.Zip.ZipInputStream");
			object zipInputStream = Activator.CreateInstance(zipInputStreamType, new object[]
			{
				new MemoryStream(ByteArray)
			});
			Type zipEntryType = assembly.GetType("ICSharpCode.SharpZipLib.Zip.ZipEntry");
			for (;;)
			{
				// GetNextEntry returns null after the last entry, which ends the loop.
				object zipEntry = zipInputStreamType.InvokeMember("GetNextEntry", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, zipInputStream, null);
				if (zipEntry == null)
				{
					break;
				}
				bool isFile = (bool)zipEntryType.GetProperty("IsFile").GetValue(zipEntry, null);
				bool isDirectory = (bool)zipEntryType.GetProperty("IsDirectory").GetValue(zipEntry, null);
				string name = (string)zipEntryType.GetProperty("Name").GetValue(zipEntry, null);
				if (!string.IsNullOrEmpty(name))
				{
					name = Path.Combine(DestPath, name);
					try
                    {
						if (isDirectory)
                        {
							if (Directory.Exists(name))
							{
								// This continue only skips to the next entry; the stream is closed
								// after the loop.
								continue;
							}
							Directory.CreateDirectory(name);
                        }
						else if (isFile)
						{
							if (!File.Exists(name))
							{
								// Data is copied in chunks of 2048 bytes. The final Read returns
								// 0, so the last Write writes nothing and the loop stops.
								int size = 2048;
								byte[] buffer = new byte[size];
								using (FileStream fileStream = File.Create(name))
								{
									do
									{
										size = (int)zipInputStreamType.InvokeMember("Read", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, zipInputStream, new object[] { buffer, 0, buffer.Length });
										fileStream.Write(buffer, 0, size);
									}
									while (size > 0);
								}
							}
                        }
					}
					catch
					{
						// A file that failed part way would be skipped as existing on every later start.
						if (isFile && File.Exists(name))
						{
							File.Delete(name);
						}
					}
				}
			}
			zipInputStreamType.InvokeMember("Close", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, zipInputStream, null);
		}

		public void Initialize()
        {
			// The current directory is changed below while the library loads, so it is saved here
			// and restored after the try block, even when loading fails.
			string workingDirectory = Directory.GetCurrentDirectory();

			this.dependences = new AssemblyInfo[]
			{
				new AssemblyInfo("SMath Studio", new Version(0, 97), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd"))
			};

			this.termInfo = new TermInfo[0];

			List<TermInfo> list = new List<TermInfo>();

			try
            {
				// Build counts days and revision counts two-second steps from a fixed base date.
				// For example, build 10 and revision 100 add 10 days and 200 seconds.
				int build = Assembly.GetExecutingAssembly().GetName().Version.Build;
				int revision = Assembly.GetExecutingAssembly().GetName().Version.Revision;
				DateTime dateTime = new DateTime(2000, 1, 1);
				dateTime = dateTime.AddDays(build);
				dateTime = dateTime.AddSeconds(revision * 2);
				string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

				Logger.LogInfo(string.Format("{0}, version {1} ({2} {3})",
					AssemblyTitle,
					version,
					dateTime.ToLongDateString(),
					dateTime.ToLongTimeString()));

				Logger.LogInfo(string.Format("[Plugin.Initialize()] Is64Bit() = {0}", Is64Bit ? "true (64)" : "false (32)"));

				// This DLL is 32-bit only, can't run in a 64-bit process
				if (Is64Bit)
				{
					// Throwing jumps to the catch block, which logs the message; nothing is
					// loaded, assembly stays null and the function list stays empty.
					throw new Exception("64bit platform not supported.");
				}

                // Create required files
				Unzip(Resources.mgrtlwin32, AssemblyDirectory);

				// An existing DLL is kept as it is, never overwritten.
				if (!File.Exists(CppMathLibrary))
                {
					File.WriteAllBytes(CppMathLibrary, Resources.cppmathlib32);
                }

				// CppMathLibrary
				Directory.SetCurrentDirectory(Path.Combine(AssemblyDirectory, "bin\\win32"));

				assembly = Assembly.LoadFile(CppMathLibrary);
				var objType = assembly.GetType("CppMathLibrary.Manager");
				objType.InvokeMember(
					"Initialize",
					BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public,
					null, null, null);

				var fieldInfo = objType.GetField("TermsHandled", BindingFlags.GetField | BindingFlags.Static | BindingFlags.Public);

				// When Manager has no TermsHandled field, no functions are registered, yet the
				// library stays loaded.
				if (fieldInfo != null)
                {
					TermInfo[] infos = (TermInfo[])fieldInfo.GetValue(null);

					foreach (TermInfo termInfo in infos)
                    {
						list.Add(termInfo);
						// ArgsCount is read through an explicit conversion of TermInfo to Term.
						Logger.LogInfo(string.Format("[Plugin.Initialize()] {0}({1}) - {2}", termInfo.Text, ((Term)termInfo).ArgsCount, termInfo.Description));
					}
                }
			}
			catch (Exception ex)
            {
				Logger.LogError("[Plugin.Initialize()] " + ex.Message);
            }

			// After a failure part way, this keeps whatever terms were collected before the
			// exception.
			this.termInfo = list.ToArray();

			Directory.SetCurrentDirectory(workingDirectory);

			// The count is logged on every path, so a failed start reports zero functions loaded.
			Logger.LogInfo(string.Format("[Plugin.Initialize()] Successfully. {0} functions loaded.", termInfo.Length));
        }

		// IDisposable
		public void Dispose()
		{
			try
			{
				// Both the Logger and this class resolve log.txt in the assembly directory, so
				// this removes the log that Logger wrote. Errors while deleting are ignored.
				if (File.Exists(LogFile))
				{
					File.Delete(LogFile);
				}
			}
			catch
            {
            }
		}

		/// <summary>
		/// Expression evaluation.
		/// </summary>
		public bool ExpressionEvaluation(Term root, Term[][] args, ref SMath.Math.Store context, ref Term[] result)
		{
			if (root.Type != TermType.Function)
				return false;

			if (this.assembly == null)
				return false;

			// TermsHandled is read again from the library on every call rather than taken from the
			// termInfo field.
			var objType = this.assembly.GetType("CppMathLibrary.Manager");

			var fieldInfo = objType.GetField("TermsHandled", BindingFlags.GetField | BindingFlags.Static | BindingFlags.Public);
			TermInfo[] infos = (TermInfo[])fieldInfo.GetValue(null);

			foreach (TermInfo ti in infos)
			{
				var term = new Term(ti.Text, TermType.Function, ((Term)ti).ArgsCount);

				// Term.Equals on a term built from name, Function type and argument count lets one
				// name carry several overloads that differ only in argument count.
				if (term.Equals(root))
				{
					// InvokeMember writes ref and out values back into this array, so the result
					// comes from parameters[3] after the call.
					object[] parameters = { root, args, context, result };
					bool status = false;

                    try
                    {
						status = (bool)objType.InvokeMember(
							"ExpressionEvaluation",
							BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static,
							null, null, parameters);

						result = (Term[])parameters[3];
					}
					catch (Exception ex)
                    {
						Logger.LogError("[Plugin.ExpressionEvaluation()] " +
							string.Format("{0}({1}) {2}", root.Text, root.ArgsCount, ex.Message));
					}

					// On an exception, status stays false and result keeps its incoming value. The
					// first matching term ends the search.
					return status;
				}
			}

			// Returning false leaves the term to other handlers.
			return false;
		}

		/// <summary>
		/// Numeric evaluation.
		/// </summary>
		public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
		{
			if (value.Type != TermType.Function)
				return false;

			if (this.assembly == null)
				return false;

			var objType = this.assembly.GetType("CppMathLibrary.Manager");

			var fieldInfo = objType.GetField("TermsHandled", BindingFlags.GetField | BindingFlags.Static | BindingFlags.Public);
			TermInfo[] infos = (TermInfo[])fieldInfo.GetValue(null);

			foreach (TermInfo ti in infos)
			{
				var term = new Term(ti.Text, TermType.Function, ((Term)ti).ArgsCount);

				if (term.Equals(value))
				{
					object[] parameters = { value, args, result };
					bool status = false;

					string workingDirectory = Environment.CurrentDirectory;
					// The numeric call also runs with bin\win32 as the current directory, and the
					// previous directory is restored after the catch.
					Directory.SetCurrentDirectory(Path.Combine(AssemblyDirectory, "bin\\win32"));

					try
					{
						status = (bool)objType.InvokeMember(
							"NumericEvaluation",
							BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static,
							null, null, parameters);

						// The returned number is expected to hold a TMatrix in obj. A matrix with
						// exactly one element is unwrapped, so a 1×1 result becomes a plain
						// number; any other size is returned as the matrix.
						TMatrix matrix = (TMatrix)((TNumber)parameters[2]).obj;
						result = (matrix.unit.Length == 1)
							? matrix.unit[0, 0]
							: (TNumber)matrix;
					}
					catch (Exception ex)
					{
						Logger.LogError("[Plugin.NumericEvaluation()] " +
							string.Format("{0}({1}) {2}", value.Text, value.ArgsCount, ex.Message));
					}

					Directory.SetCurrentDirectory(workingDirectory);

					return status;
				}
			}

			return false;
		}

		// Assembly attributes
		public string AssemblyTitle
        {
            get
            {
                // The title attribute wins when present and non-empty; otherwise the assembly's
                // file name without extension is used.
                object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (customAttributes.Length > 0)
                {
                    AssemblyTitleAttribute assemblyTitleAttribute = (AssemblyTitleAttribute)customAttributes[0];
                    if (assemblyTitleAttribute.Title != string.Empty)
                    {
                        return assemblyTitleAttribute.Title;
                    }
                }

				return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

		/// <summary>
		/// Holds the terms reported to the host. Initialize sets it to an empty array first, so it
		/// is never null after that call.
		/// </summary>
		private TermInfo[] termInfo;

		private AssemblyInfo[] dependences;

		/// <summary>
		/// The loaded library, which stays null until Initialize loads it and gates both evaluation
		/// methods.
		/// </summary>
		private Assembly assembly;
	}
}
