using System.Globalization;
using System.Reflection;
using System.Resources;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.ComponentModel;

namespace MatlabCppMathLibrary.Properties
{
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[DebuggerNonUserCode]
	internal class Resources
	{
		internal Resources()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    ResourceManager temp = new ResourceManager("MatlabCppMathLibrary.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

		internal static byte[] cppmathlib32
		{
			get
			{
				object obj = ResourceManager.GetObject("cppmathlib32", resourceCulture);
				return (byte[])obj;
			}
		}

		internal static byte[] mgrtlwin32
		{
			get
			{
				object obj = ResourceManager.GetObject("mgrtlwin32", resourceCulture);
				return (byte[])obj;
			}
		}

		internal static byte[] SharpZipLib
		{
			get
			{
				object obj = ResourceManager.GetObject("SharpZipLib", resourceCulture);
				return (byte[])obj;
			}
		}

		private static ResourceManager resourceMan;
		private static CultureInfo resourceCulture;
	}
}
