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
            var error = Assert.Throws<ToolException>(() => Tools.Run("ffprobe", new[] { "-v", "error", "-i", Path.Combine(Path.GetTempPath(), "missing-" + System.Guid.NewGuid() + ".mp4") }, CancellationToken.None));
            Assert.Contains("No such file", error.Details);
        }
    }
}
