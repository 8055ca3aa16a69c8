using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TreehouseFileInterface
{
    /// <summary>
    /// Finds the installed SOLIDWORKS executable through the registry and the user's template
    /// folders. Results are read fresh on each call except the executable path, which is cached.
    /// </summary>
    public class SolidWorksPath
    {
        /// <summary>
        /// Major versions tried in order; the first one with a registered executable wins, so list
        /// newer versions first.
        /// </summary>
        private static string[] SW_MAJOR_VERSIONS = new string[]
        {
            "34"
        };

        /// <summary>
        /// Cache for SolidWorksExecutablePath. An empty string means not found yet, so a failed
        /// lookup is retried on the next call.
        /// </summary>
        private static string solidWorksExePath = "";

        public const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
        public const int READ_CONTROL = 0x00020000;
        public const int SYNCHRONIZE = 0x00100000;
        public const int STANDARD_RIGHTS_READ = (READ_CONTROL);
        public const int STANDARD_RIGHTS_WRITE = (READ_CONTROL);
        public const int STANDARD_RIGHTS_EXECUTE = (READ_CONTROL);
        public const int STANDARD_RIGHTS_ALL = 0x001F0000;

        public const int KEY_QUERY_VALUE = 0x0001;
        public const int KEY_SET_VALUE = 0x0002;
        public const int KEY_CREATE_SUB_KEY = 0x0004;
        public const int KEY_ENUMERATE_SUB_KEYS = 0x0008;
        public const int KEY_NOTIFY = 0x0010;
        public const int KEY_CREATE_LINK = 0x0020;
        public const int KEY_WOW64_32KEY = 0x0200;
        public const int KEY_WOW64_64KEY = 0x0100;
        public const int KEY_ALL_ACCESS = 0xf003f;

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyEx", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(IntPtr hKey, string subKey, uint options, int sam, out IntPtr phkResult);

        /// <summary>
        /// Builds the non-public SafeRegistryHandle through reflection so a raw handle from
        /// RegOpenKeyEx can be wrapped in a RegistryKey that closes it.
        /// </summary>
        private static System.Runtime.InteropServices.SafeHandle CreateRegistrySafeHandle(IntPtr handle)
        {
            var type = typeof(System.Runtime.InteropServices.SafeHandle).Assembly.GetType("Microsoft.Win32.SafeHandles.SafeRegistryHandle");
            return (System.Runtime.InteropServices.SafeHandle)System.Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { handle, true }, null);
        }

        private static System.Reflection.FieldInfo GetHkeyField()
        {
            return typeof(Microsoft.Win32.RegistryKey).GetField("hkey", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        /// <summary>
        /// Opens a key under HKEY_CLASSES_ROOT in the 64-bit registry view, for a 32-bit process
        /// that cannot see the key through the redirected view. The internal hkey field of
        /// Registry.ClassesRoot is read to get its native handle.
        /// </summary>
        private static RegistryKey Open64BitKey(string keyName)
        {
            // get the raw handle value from RegistryKey using Reflection
            var field = GetHkeyField();
            var classesRoot = Registry.ClassesRoot;
            IntPtr sourceHandle = ((System.Runtime.InteropServices.SafeHandle)field.GetValue(classesRoot)).DangerousGetHandle();
            IntPtr ptr = System.IntPtr.Zero;
            int access = KEY_QUERY_VALUE;
            // A non-zero return code means the key was not opened, so null is returned.
            if (RegOpenKeyEx(sourceHandle, keyName, 0, access | KEY_WOW64_64KEY, out ptr) != 0)
                return null;

            var handle = CreateRegistrySafeHandle(ptr);

            // RegistryKey has no public constructor taking a handle, so its non-public one is
            // called through reflection.
            return (RegistryKey)System.Activator.CreateInstance(typeof(Microsoft.Win32.RegistryKey), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { handle, true }, null);
        }



        /// <summary>
        /// Gets the executable path for a specific version of solidworks.
        /// </summary>
        /// <param name="sw_major_version">The version, for example: 34.</param>
        /// <returns>The path.</returns>
        private static string GetPathWithVersion(string sw_major_version)
        {
            // The version-specific ProgID maps to a CLSID, and that CLSID's LocalServer32 default
            // value holds the executable path.
            string keyName = "SldWorks.Application." + sw_major_version + "\\CLSID";

            RegistryKey registryKey = null, solidWorksRegKey = null;
            try
            {
                registryKey = Registry.ClassesRoot.OpenSubKey(keyName);
                if (registryKey == null)
                {
                    return "";
                }



                // The empty name reads the key's default value, which is the CLSID string.
                string solidWorksKeyName = "CLSID\\" + (registryKey.GetValue("") as string) + "\\LocalServer32";
                solidWorksRegKey = Registry.ClassesRoot.OpenSubKey(solidWorksKeyName);
                if (solidWorksRegKey == null)
                {
                    // look for a 64bit key
                    solidWorksRegKey = Open64BitKey(solidWorksKeyName);
                    if (solidWorksRegKey == null)
                    {
                        return "";
                    }
                }

                // Also writes the shared cache, so a found path is kept even if later code fails.
                // A missing or non-string default value is stored as empty, never as null.
                solidWorksExePath = solidWorksRegKey.GetValue("") as string ?? "";
            }
            catch (Exception)
            {
                // Any registry or reflection failure is treated as not installed.
                return "";
            }
            finally
            {
                // Keys are closed on every path, including the early returns and failures.
                if (registryKey != null)
                    registryKey.Close();
                if (solidWorksRegKey != null)
                    solidWorksRegKey.Close();
            }

            return solidWorksExePath;
        }

        private static void AddText(FileStream fs, string value)
        {
            byte[] info = new UTF8Encoding(true).GetBytes(value);
            fs.Write(info, 0, info.Length);
        }


        /// <summary>
        /// Get the path to the latest version of solidworks
        /// </summary>
        public static string SolidWorksExecutablePath
        {
            get
            {
                // Only a non-empty result is cached; while nothing is found the registry is
                // searched on every call.
                if (solidWorksExePath != "")
                {
                    return solidWorksExePath;
                }

                string exePath = "";
                foreach (string version in SW_MAJOR_VERSIONS)
                {
                    exePath = GetPathWithVersion(version);
                    if (exePath != "")
                    {
                        break;
                    }
                }

                SolidWorksPath.solidWorksExePath = exePath;

                return SolidWorksPath.solidWorksExePath;
            }
        }

        public static string SolidWorksHome
        {
            get
            {
                // Both calls go through the cache, so the registry is searched at most once here
                // when a path exists.
                if (SolidWorksExecutablePath == "")
                {
                    return "";
                }
                else
                {
                    return Path.GetDirectoryName(SolidWorksExecutablePath);
                }
            }
        }


        /// <summary>
        /// Get list of all template folders added by the user.  A user can add multiple template folders
        /// to SOLIDWORKS. The templates for a particular template type are pulled from the list in order until 
        /// a corresponding template file is found. The SOLIDWORKS default templates will be in the last folder in
        /// the list.
        /// </summary>
        public static List<string> SWTemplatesFolders
        {
            get
            {
                List<string> retv = new List<string>();

                // Find sw version
                RegistryKey solidworksKey = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks");
                string foundKey = "";
                if (solidworksKey == null)
                {
                    return retv;
                }

                try
                {
                    foreach (string keyname in solidworksKey.GetSubKeyNames())
                    {
                        // Picks the highest "SOLIDWORKS ..." key by ordinal comparison, for example
                        // "SOLIDWORKS 2024" over "SOLIDWORKS 2023", taken as the newest installed
                        // version.
                        if (keyname.StartsWith("SOLIDWORKS ", StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (foundKey == "")
                                foundKey = keyname;
                            else if (keyname.CompareTo(foundKey) > 0)
                                foundKey = keyname;
                        }
                    }

                    if (foundKey == "")
                    {
                        return retv;
                    }

                    // Each key is closed once the next one is open, so no handle is dropped.
                    RegistryKey versionKey = solidworksKey.OpenSubKey(foundKey);
                    solidworksKey.Close();
                    solidworksKey = versionKey;

                    // The subkey is checked first because OpenSubKey returns null for a missing key,
                    // and GetValue would then throw.
                    bool hasExtReferencesKey = false;
                    foreach (string keyname in solidworksKey.GetSubKeyNames())
                    {
                        if (keyname == "ExtReferences")
                        {
                            hasExtReferencesKey = true;
                            break;
                        }
                    }

                    if (!hasExtReferencesKey)
                    {
                        return retv;
                    }

                    RegistryKey extReferencesKey = solidworksKey.OpenSubKey(@"ExtReferences");
                    solidworksKey.Close();
                    solidworksKey = extReferencesKey;

                    // Value is a semicolon-separated list; a missing value gives the empty default.
                    string folders = (string)solidworksKey.GetValue("Document Template Folders", "");
                    if (folders == "")
                    {
                        return retv;
                    }

                    string[] foldersArray = folders.Split(';');
                    foreach (string str in foldersArray)
                    {
                        //exclude the ones not set by user.
                        if (!str.StartsWith("<"))
                        {
                            retv.Add(str);
                        }
                    }

                    return retv;
                }
                finally
                {
                    // The last key opened is closed on every return and on failure.
                    if (solidworksKey != null)
                        solidworksKey.Close();
                }
            }
        }

        /// <summary>
        /// returns the path to the first template folder in the registry.  This is backward compatible with
        /// previous versions of SOLIDWORKS
        /// </summary>
        public static string SWTemplatesFolder
        {
            get
            {
                List<string> paths = SWTemplatesFolders;
                if (paths.Count > 0)
                {
                    return paths[0];
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Gets the templates in the first template folder: all part and assembly templates and
        /// the drawing template named "drawing".
        /// </summary>
        public static List<string> DefaultTemplates
        {
            get
            {
                List<string> retv = new List<string>();

                // Empty means no user template folder was found; Directory.GetFiles would throw on
                // an empty path.
                if (SWTemplatesFolder == "")
                {
                    return retv;
                }

                string[] files = Directory.GetFiles(SWTemplatesFolder);
                for (int i = 0; i < files.Length; i++)
                {
                    // Lowercased so the drawing template matches "drawing" in any case.
                    string filename = Path.GetFileNameWithoutExtension(files[i].ToLower());
                    switch (Path.GetExtension(files[i]).ToLower())
                    {
                        case ".prtdot":
                            retv.Add(files[i]);
                            break;
                        case ".asmdot":
                            retv.Add(files[i]);
                            break;
                        case ".drwdot":
                            if ("drawing" == filename)
                            {
                                retv.Add(files[i]);
                            }
                            break;
                    }
                }

                return retv;
            }
        }

        /// <summary>
        /// Matching ignores case; both the short and the sld-prefixed extensions count.
        /// </summary>
        public static bool IsFileSolidworksPartOrAssembly(string filename)
        {
            string extension = Path.GetExtension(filename).ToLowerInvariant();

            if (extension == ".prt" || extension == ".sldprt" || extension == ".asm" || extension == ".sldasm")
                return true;

            return false;
        }

        public static bool IsFileSolidworksAssembly(string filename)
        {
            string extension = Path.GetExtension(filename).ToLowerInvariant();

            if (extension == ".asm" || extension == ".sldasm")
                return true;

            return false;
        }

        public static bool IsFileSolidworksPart(string filename)
        {
            string extension = Path.GetExtension(filename).ToLowerInvariant();

            if (extension == ".prt" || extension == ".sldprt")
                return true;

            return false;
        }
    }
}
