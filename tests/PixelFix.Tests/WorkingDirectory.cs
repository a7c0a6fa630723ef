using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PixelFix.Tests
{
    /// <summary>
    /// Runs a test in a fresh working directory, where the program reads and writes its files.
    /// </summary>
    public class WorkingDirectory : IDisposable
    {
        private readonly string _previous = Environment.CurrentDirectory;

        public WorkingDirectory()
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PixelFix.Tests", Guid.NewGuid().ToString("N"))).FullName;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previous;
        }
    }
}
