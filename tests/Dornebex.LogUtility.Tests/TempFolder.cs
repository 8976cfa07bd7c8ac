using System;
using System.IO;

namespace Dornebex.LogUtility.Tests
{
    /// <summary>
    /// A new folder under the system's temporary folder, removed on Dispose.
    /// </summary>
    public class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "logutility-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
