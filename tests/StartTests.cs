using System.IO;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    public class StartTests
    {
        [Fact]
        public void ModStartsBuildsItsMenuRunsFramesAndShutsDownCleanly()
        {
            using var run = new HostRun();
            string menu = run.Run("menu");
            Assert.Contains("Cinematic Camera", menu);
            run.Run("frames 120");
            run.Host.Quit();
            string log = run.Log;
            Assert.Contains("initialised", log);
            Assert.Contains("Cinematic Camera unloaded.", log);
            Assert.DoesNotContain("[ERROR]", log);
        }
    }
}
