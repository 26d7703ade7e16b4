/*
 * Test helpers: a throwaway folder for each test, and a scope that points MilelixNetworkSettings
 * at a test file. TestSettings changes static state shared by all tests, so the assembly attribute
 * turns off parallel test runs.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrilaVia.Tests
{
    /// <summary>A temporary folder, removed after the test.</summary>
    internal sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// A GUID makes each instance's folder name unique, so repeated runs never share a folder.
        /// </summary>
        internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prilavia-test-" + Guid.NewGuid().ToString("N"));
        internal TempFolder() { Directory.CreateDirectory(Path); }
        /// <summary>
        /// Creates any missing parent folders, writes the text and returns the full path.
        /// </summary>
        internal string File(string relative, string text)
        {
            string path = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            return path;
        }
        /// <summary>
        /// Delete errors are swallowed, so cleanup never fails a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch (Exception) { } }
    }

    /// <summary>Points MilelixNetworkSettings at a file of the test's own for its lifetime.</summary>
    internal sealed class TestSettings : IDisposable
    {
        /// <summary>
        /// The field initializer captures the current path before the constructor replaces it.
        /// </summary>
        readonly string before = MilelixNetworkSettings.Path;
        readonly TempFolder folder = new TempFolder();
        internal TestSettings(string text)
        {
            MilelixNetworkSettings.Path = folder.File(MilelixNetworkSettings.FileName, text);
            MilelixNetworkSettings.Reload();
        }
        public void Dispose()
        {
            // Restores and reloads the old path, so later tests see the original settings.
            MilelixNetworkSettings.Path = before;
            MilelixNetworkSettings.Reload();
            folder.Dispose();
        }
    }
}
