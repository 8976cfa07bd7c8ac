/*
 * Loads native libraries through the Win32 LoadLibrary call and holds on/off flags for SQLite
 * extensions. The two-argument loader joins a folder and a file name and records each loaded path
 * in a static dictionary, so a repeated call for the same path does nothing. Both loaders throw
 * with the Win32 error code when loading fails. Any reports whether at least one flag is set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace UtilitiesLibrary.Data.SQLiteUtilities
{
    public class Extensions
    {
        /// <summary>
        /// Maps the exact combined path string to its module handle, so the same file reached by a
        /// different path string is loaded again.
        /// </summary>
        static readonly Dictionary<string, IntPtr> LibraryLoaded = new Dictionary<string, IntPtr>();

        /// <summary>
        /// SetLastError = true is what lets Marshal.GetLastWin32Error report LoadLibrary's failure
        /// code.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr LoadLibrary(string libname);

        public static void LoadNativeAssembly(string nativeBinaryPath, string assemblyName)
        {
            string libname = Path.Combine(nativeBinaryPath, assemblyName);
            if (LibraryLoaded.ContainsKey(libname)) return;
            IntPtr handle = LoadLibrary(libname);
            // IntPtr.Zero means the load failed. The path is recorded only after success, so a
            // failed load can be retried.
            if (handle == IntPtr.Zero)
            {
                throw new Exception(string.Format("Error loading {0} (ErrorCode: {1})", assemblyName, Marshal.GetLastWin32Error()));
            }
            LibraryLoaded.Add(libname, handle);
        }

        public static void LoadNativeAssembly(string filename)
        {
            // No dictionary check, so each call invokes LoadLibrary again.
            IntPtr handle = LoadLibrary(filename);
            if (handle == IntPtr.Zero)
            {
                throw new Exception(string.Format("Error loading {0} (ErrorCode: {1})", filename, Marshal.GetLastWin32Error()));
            }
        }

        public bool Any
        {
            // True when any of the eight flags is set.
            get { return (this.JsonExtension || this.RegexExtension || this.FtsExtension || this.Fts5Extension || this.PercentileExtension || this.ShaExtension || this.ToTypeExtension || this.CryptoapiExtension); }
        }

        public bool JsonExtension { get; set; }

        public bool RegexExtension { get; set; }

        public bool FtsExtension { get; set; }

        public bool Fts5Extension { get; set; }

        public bool PercentileExtension { get; set; }

        public bool ShaExtension { get; set; }

        public bool ToTypeExtension { get; set; }

        public bool CryptoapiExtension { get; set; }
    }
}
