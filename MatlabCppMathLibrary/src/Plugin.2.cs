/*
 * Loads a separately shipped math library into SMath and passes its functions through. Initialize
 * unpacks an embedded zip into the plugin folder and writes the library DLL if it is missing. It
 * then loads that DLL as a .NET assembly, calls its static Manager.Initialize and copies
 * Manager.TermsHandled. Both evaluation methods send matching function terms to Manager's static
 * methods by reflection. They return false until Initialize has set the shared assembly field, and
 * logging goes to log.txt beside the plugin, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;

using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

using Resources = MatlabCppMathLibrary.Properties.Resources;

namespace MatlabCppMathLibrary
{
	public class Plugin : IPlugin, IPluginHandleEvaluation, IPluginLowLevelEvaluation, IPluginMathNumericEvaluation
	{
		TermInfo[]			termInfo;
		AssemblyInfo[]		dependences;
		/// <summary>
		/// Stays null if Initialize fails before loading, so both evaluation methods then decline
		/// every term.
		/// </summary>
		Assembly			assembly		= null;

		public TermInfo[] TermsHandled { get { return termInfo; } }
		public AssemblyInfo[] Dependences { get { return dependences; } }

		#region Paths

		public static String AssemblyDirectory
		{
			get {
				// CodeBase is a file URI; Uri.LocalPath turns it into an ordinary path whose
				// folder is returned.
				string codeBase = Assembly.GetExecutingAssembly().CodeBase;
				string path = new Uri(codeBase).LocalPath;
				return Path.GetDirectoryName(path);
			}
		}

		public static String LogFile { get { return Path.Combine(AssemblyDirectory, "log.txt"); } }

		public static String MGRTLConfigFile { get { return Path.Combine(AssemblyDirectory, "mgrtl.xml"); } }

		public static String CppMathLibrary
		{
			get {
				// For example, a 32-bit process gets <plugin folder>\bin\win32\cppmathlib32.dll; a
				// 64-bit process gets cppmathlib64.dll in that same win32 folder.
				return Path.Combine(AssemblyDirectory, "bin\\win32\\cppmathlib" + (Is64Bit ? "64" : "32") + ".dll");
			}
		}

		/// <summary>
		/// Pointers are 8 bytes in a 64-bit process and 4 bytes in a 32-bit one.
		/// </summary>
		static Boolean Is64Bit { get { return Marshal.SizeOf(typeof(IntPtr)) == 8; } }

		#endregion

		#region CanWrite

		/// <summary>
		/// Checks code-access write permission only, not file-system rights; any exception from
		/// Demand gives false.
		/// </summary>
		static Boolean CanWrite(String path)
		{
			var permission = new System.Security.Permissions.FileIOPermission(System.Security.Permissions.FileIOPermissionAccess.Write, path);

			try
			{
				permission.Demand();
				return true;
			}
			catch
			{
				return false;
			}
		}

		#endregion

		#region LogInfo

		public static void LogInfo(String text)
		{
			// Without write permission the line is dropped silently.
			if (CanWrite(LogFile))
			{
				File.AppendAllText(LogFile, string.Format("{0} {1} {2}{3}",
					DateTime.Now.ToShortDateString(),
					DateTime.Now.ToLongTimeString(),
					text,
					Environment.NewLine), Encoding.UTF8);
			}
		}

		#endregion

		#region Unzip

		public static void Unzip(byte[] ByteArray, String DestPath)
		{
			// SharpZipLib is loaded from embedded resource bytes and reached only through
			// reflection, so the plugin needs no compile-time reference to it.
			var Assembly = System.Reflection.Assembly.Load(Resources.SharpZipLib);

			var TypeZipInputStream = Assembly.GetType("ICSharpCode.SharpZipLib.Zip.ZipInputStream");
			var TypeZipEntry = Assembly.GetType("ICSharpCode.SharpZipLib.Zip.ZipEntry");

			object oZipInputStream = Activator.CreateInstance(TypeZipInputStream, new object[] { new MemoryStream(ByteArray) });
			object oZipEntry;

			while (true)
			{
				// GetNextEntry returns null after the last entry, which ends the loop.
				oZipEntry = TypeZipInputStream.InvokeMember("GetNextEntry", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, oZipInputStream, null);
				if (oZipEntry == null) break;

				bool IsFile = (bool)TypeZipEntry.GetProperty("IsFile").GetValue(oZipEntry, null);
				bool IsDirectory = (bool)TypeZipEntry.GetProperty("IsDirectory").GetValue(oZipEntry, null); ;
				String Name = (String)TypeZipEntry.GetProperty("Name").GetValue(oZipEntry, null);

				if (String.IsNullOrEmpty(Name)) continue;

				// Entry names are relative paths inside the archive, so they are rooted at
				// DestPath.
				Name = Path.Combine(DestPath, Name);

				try
				{
					if (IsDirectory)
					{
						// Inside the try, continue moves on to the next entry without touching the
						// existing folder.
						if (Directory.Exists(Name)) continue;
						Directory.CreateDirectory(Name);
					}
					else if (IsFile)
					{
						// Existing files are kept untouched; a file that failed part way is deleted
						// below, so a later start writes it again.
						if (File.Exists(Name)) continue;

						int size = 2048;
						byte[] data = new byte[2048];

						using (var FileStream = File.Create(Name))
						{
							do
							{
								// Read returns 0 at the end of the entry. A 5000-byte entry reads
								// 2048, 2048, 904, then 0, and the final zero-length Write leaves
								// the file unchanged.
								size = (int)TypeZipInputStream.InvokeMember("Read", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, oZipInputStream, new object[] { data, 0, data.Length });
								FileStream.Write(data, 0, size);
							}
							while (size > 0);
						}
					}
				}
				catch
				{
					// Only file entries are cleaned up; a failed directory creation is ignored and
					// the next entry is tried.
					if (IsFile && File.Exists(Name)) File.Delete(Name);
				}
			}

			TypeZipInputStream.InvokeMember("Close", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, oZipInputStream, null);
		}

		#endregion


		public void Initialize()
		{
			// Saved because loading switches the working directory, and it is restored afterward.
			var old_CurrentDirectory = Directory.GetCurrentDirectory();

			dependences = new AssemblyInfo[]
			{
				new AssemblyInfo("SMath Studio", new Version(0, 96), new System.Guid("a37cba83-b69c-4c71-9992-55ff666763bd"))
			};

			termInfo = new TermInfo[] { };

			List<TermInfo> Terms = new List<TermInfo>();
			try
			{
				LogInfo("[INFO ] [Plugin.Initialize()] Is64Bit() = " + (Is64Bit ? "64" : "32"));

				// The throw lands in the catch below, so a 64-bit process logs the error and loads
				// no terms.
				if (Is64Bit) throw new Exception("64bit platform not supported.");

				// Выгружаем файлы
				Unzip(Resources.mgrtlwin32, Plugin.AssemblyDirectory);

				// Если библиотека не существует - создаем ее
				if (!File.Exists(Plugin.CppMathLibrary))
				{
					File.WriteAllBytes(Plugin.CppMathLibrary, Resources.cppmathlib32);
				}

				// Manager.Initialize runs with the working directory set to the unpacked bin\win32
				// folder.
				Directory.SetCurrentDirectory(Path.Combine(AssemblyDirectory, @"bin\win32"));

				assembly = Assembly.LoadFile(CppMathLibrary);
				Type type = assembly.GetType("CppMathLibrary.Manager");
				type.InvokeMember("Initialize", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, null);
				// TermsHandled is read as a public static field, not a property.
				TermInfo[] tmp = (TermInfo[])type.GetField("TermsHandled", BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField).GetValue(null);
				foreach (TermInfo Info in tmp)
				{
					Terms.Add(Info);
					LogInfo(string.Format("[INFO ] [Plugin.Initialize()] {0}({1}) - {2}", Info.Text, Info.ChildCount, Info.Description));
				}
			}
			catch (Exception ex)
			{
				LogInfo("[ERROR] [Plugin.Initialize()] " + ex.Message);
			}
			// Keeps whatever terms were added before any failure; it is empty if the failure came
			// before the loop.
			termInfo = Terms.ToArray();

			Directory.SetCurrentDirectory(old_CurrentDirectory);

			// Written whether or not loading worked. After an early failure it reports 0
			// functions.
			Plugin.LogInfo(String.Format("[INFO ] [Plugin.Initialize()] Successfully. {0} functions loaded.", termInfo.Length));
		}

		public void Dispose()
		{
			try
			{
				// Removing the log means each session starts a new file; any error while deleting
				// is ignored.
				if (File.Exists(LogFile)) File.Delete(LogFile);
			}
			catch { }
		}

		public bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
		{
			if (root.Type != TermType.Function || assembly == null) return false;

			Type type = assembly.GetType("CppMathLibrary.Manager");

			// Reads Manager's current list on every call rather than the cached termInfo.
			TermInfo[] Terms = (TermInfo[])type.GetField("TermsHandled", BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField).GetValue(null);
			foreach (TermInfo Info in Terms)
			{
				Term Info_To_Term = new Term(Info.Text, TermType.Function, Info.ChildCount);
				// A match needs the same name, Function type and child count, so f(x,y) matches
				// only an entry with ChildCount 2.
				if (Info_To_Term.Equals(root))
				{
					// InvokeMember writes ref arguments back into this array, so the result is
					// read from parameters[3]; the context is not copied back.
					object[] parameters = new object[] { root, args, context, result };
					bool success = false;
					try
					{
						success = (Boolean)type.InvokeMember("ExpressionEvaluation", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, parameters);
						result = (Term[])parameters[3];
					}
					catch (Exception ex)
					{
						LogInfo("[ERROR] [Plugin.ExpressionEvaluation()] " + string.Format("{0}({1}) {2}", root.Text, root.ChildCount, ex.Message));
					}
					// If the call throws, success stays false and result keeps its incoming value.
					return success;
				}
			}

			return false;
		}

		public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
		{
			if (value.Type != TermType.Function || assembly == null) return false;

			Type type = assembly.GetType("CppMathLibrary.Manager");

			TermInfo[] Terms = (TermInfo[])type.GetField("TermsHandled", BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField).GetValue(null);
			foreach (TermInfo Info in Terms)
			{
				Term Info_To_Term = new Term(Info.Text, TermType.Function, Info.ChildCount);

				if (Info_To_Term.Equals(value))
				{
					object[] parameters = new object[] { value, args, result };
					bool success = false;
					string currentDirectory = Directory.GetCurrentDirectory();

					// The library's numeric routines run from the bin\win32 folder, as Initialize
					// did.
					Directory.SetCurrentDirectory(Path.Combine(AssemblyDirectory, @"bin\win32"));
					try
					{
						success = (Boolean)type.InvokeMember("NumericEvaluation", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, parameters);
						// The library returns a matrix. A 1×1 result is unwrapped to its single
						// element, while a 2×3 result stays a matrix.
						TMatrix o = (TMatrix)((TNumber)parameters[2]).obj;
						result = (o.unit.Length == 1) ? o.unit[0, 0] : (TNumber)o;
					}
					catch (Exception ex)
					{
						LogInfo("[ERROR] [Plugin.NumericEvaluation()] " + string.Format("{0}({1}) {2}", value.Text, value.ChildCount, ex.Message));
					}

					// Reached after both success and a caught exception, so the caller's directory
					// comes back.
					Directory.SetCurrentDirectory(currentDirectory);
					return success;
				}
			}

			return false;
		}

	}
}
