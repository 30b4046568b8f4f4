using Xunit;

namespace Hosting.Tests
{
    public class ArgumentTests
    {
        [Fact]
        public void HelpPrintsUsage()
        {
            var output = Build.Run("mono", "renvero.exe -h");
            Assert.Contains("Usage is:", output);
            Assert.Contains("renvero -v   :Displays version information and exits.", output);
        }

        [Fact]
        public void VersionNamesTheRuntimeAndSystemItRunsOn()
        {
            var output = Build.Run("mono", "renvero.exe -v");
            Assert.Contains("/5.8.2.16 (Mono " + Build.Run("mono", "--version").Split('\n')[0].Split(' ')[4], output);
            Assert.Contains("; Linux " + Build.Run("uname", "-r -m").Trim() + ")", output);
        }

        [Fact]
        public void UnknownArgumentIsNamedBeforeTheUsage()
        {
            var output = Build.Run("mono", "renvero.exe --bogus");
            Assert.Matches(@"^Unknown argument: --bogus\s+\S+ Web Server:\s+Usage is:", output);
        }
    }
}
