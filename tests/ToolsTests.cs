/*
 * Checks that a failing external tool is reported through ToolException with a fixed readable
 * message, and that DependencySetup.Ready depends on every listed tool file being present. The
 * first test needs ffprobe on the path. The second expects the test output folder to already hold
 * the full tool set.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Velmevan.Media.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void FailingToolGivesItsMessage()
        {
            // A fresh GUID in the file name makes sure the input does not exist, so ffprobe exits
            // with an error.
            var error = Assert.Throws<ToolException>(() => Tools.Run("ffprobe", new[] { "-v", "error", "-i", Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid() + ".mp4") }, CancellationToken.None));
            // The test expects this plain sentence in place of ffprobe's own error text.
            Assert.Equal("A source file or a file it refers to could not be found.", error.Message);
        }

        [Fact]
        public void SetupIsReadyOnlyWithEveryToolFile()
        {
            Assert.True(DependencySetup.Ready(AppDomain.CurrentDomain.BaseDirectory));
            using (var media = new TestMedia())
            {
                // Empty files are enough for Ready to return true, so only presence is checked
                // here, not content.
                foreach (var name in DependencySetup.Files)
                {
                    // Some listed names sit in subfolders, so each folder is created before its
                    // file is written.
                    Directory.CreateDirectory(Path.GetDirectoryName(media.Path(name)));
                    File.WriteAllText(media.Path(name), "");
                }
                Assert.True(DependencySetup.Ready(media.Folder));
                File.Delete(media.Path("disc-tools/zlib1.dll"));
                Assert.False(DependencySetup.Ready(media.Folder));
            }
        }
    }
}
