using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SpeedDoctor.Tests
{
    public class CleanupTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty folder, and
        /// Dispose removes it with everything inside.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sd-junk-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Writes a zero-filled file of the given size and creates any missing parent folders. Sets
        /// the write time only when one is passed, so fresh files keep the current time.
        /// </summary>
        private string Write(string relative, int bytes, DateTime? written = null)
        {
            string path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[bytes]);
            if (written.HasValue) File.SetLastWriteTime(path, written.Value);
            return path;
        }

        [Fact]
        public void MeasureAndCleanAFolder()
        {
            string root = Path.Combine(dir, "temp");
            Write("temp/a.tmp", 100);
            Write("temp/sub/deeper/b.log", 250);
            var c = new JunkCategory { Name = "Temp" };
            c.Dirs.Add(root);

            // Measure counts files in nested subfolders as well: 2 files and 100 + 250 = 350
            // bytes.
            CleanupManager.Measure(c);
            Assert.Equal(2, c.Count);
            Assert.Equal(350, c.Size);

            Assert.Equal(350, CleanupManager.Clean(c));
            // Cleaning empties the folder but keeps the folder itself.
            Assert.True(Directory.Exists(root));
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }

        [Fact]
        public void MinimumAgeKeepsFreshFiles()
        {
            string fresh = Write("temp/fresh.tmp", 10);
            string old = Write("temp/old.tmp", 20, DateTime.Now.AddDays(-3));
            var c = new JunkCategory { Name = "Temp" };
            c.Dirs.Add(Path.Combine(dir, "temp"));

            // Only the file written three days back is past the limit of 24, so only its 20 bytes
            // are removed.
            Assert.Equal(20, CleanupManager.Clean(c, 24));
            Assert.True(File.Exists(fresh));
            Assert.False(File.Exists(old));
        }

        [Fact]
        public void RecycleBinIsMeasuredAndEmptied()
        {
            // Uses the XDG trash layout: items under files, and their .trashinfo records under
            // info.
            Write("data/Trash/files/report.doc", 300);
            Write("data/Trash/files/photos/one.jpg", 700);
            Write("data/Trash/info/report.doc.trashinfo", 60);
            Write("data/Trash/info/photos.trashinfo", 60);
            string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Points the recycle bin at the test folder. The finally block restores the old value
            // so later tests see the real setting.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            try
            {
                JunkCategory bin = CleanupManager.Categories().Single(c => c.Recycle);
                CleanupManager.Measure(bin);
                // Counts top-level items in files, so the photos folder is one item. The size is
                // 300 + 700, without the 120 bytes of .trashinfo records.
                Assert.Equal(2, bin.Count);
                Assert.Equal(1000, bin.Size);

                Assert.Equal(1000, CleanupManager.Clean(bin));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "data/Trash/files")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "data/Trash/info")));
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
        }
    }
}
