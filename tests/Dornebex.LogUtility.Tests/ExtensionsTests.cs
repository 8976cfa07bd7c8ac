/*
 * Checks that Extensions.LoadNativeAssembly loads the SQLite interop library from the x64 folder
 * beside the test binaries, either by full path or by folder and file name. It also checks that a
 * missing file throws an Exception whose message starts with "Error loading" followed by the
 * argument given.
 */
using System;
using System.IO;
using UtilitiesLibrary.Data.SQLiteUtilities;
using Xunit;

namespace Dornebex.LogUtility.Tests
{
    public class ExtensionsTests
    {
        private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "x64");

        [Fact]
        public void LoadNativeAssemblyLoadsTheInteropLibrary()
        {
            Extensions.LoadNativeAssembly(Path.Combine(Folder, "SQLite.Interop.dll"));
            Extensions.LoadNativeAssembly(Folder, "SQLite.Interop.dll");
            // Loading the same library a second time must not throw.
            Extensions.LoadNativeAssembly(Folder, "SQLite.Interop.dll");
        }

        [Fact]
        public void LoadNativeAssemblyThrowsForAMissingLibrary()
        {
            Exception byPath = Assert.Throws<Exception>(() => Extensions.LoadNativeAssembly(Path.Combine(Folder, "Missing.dll")));
            Assert.StartsWith("Error loading " + Path.Combine(Folder, "Missing.dll"), byPath.Message);

            Exception byName = Assert.Throws<Exception>(() => Extensions.LoadNativeAssembly(Folder, "Missing.dll"));
            Assert.StartsWith("Error loading Missing.dll", byName.Message);
        }
    }
}
