using System;
using System.IO;
using Xunit;

namespace Hosting.Tests
{
    public class ConfigFileParserTests
    {
        private static string Value(string text, string key)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            try
            {
                return ConfigFileParser.GetValue(ConfigFileParser.LoadFile(file), key);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void BlockOverSeveralLinesIsJoined()
        {
            var text = "AppHost = {cmd=/bin/app;\n   root=/srv/app\n}\nport=81\n";
            Assert.Equal("{cmd=/bin/app; root=/srv/app }", Value(text, "AppHost"));
            Assert.Equal("81", Value(text, "port"));
        }

        [Fact]
        public void CommentsAreDropped()
        {
            var text = "# port=1\n// port=2\n\tport = 80 # the web\n";
            Assert.Equal("80", Value(text, "port"));
        }

        [Fact]
        public void RepeatedKeysAreJoinedInFileOrder()
        {
            Assert.Equal("a;b", Value("hosts=a\nhosts=b", "hosts"));
        }

        [Fact]
        public void KeysMatchInAnyCase()
        {
            Assert.Equal("/var/www", Value("Root=/var/www\n", "ROOT"));
        }

        [Fact]
        public void LineWithNoValueIsDropped()
        {
            Assert.Equal("", Value("port=\nname = # none\n", "port"));
            Assert.Equal("", Value("port=\nname = # none\n", "name"));
        }
    }

    public class RenveroConfigTests
    {
        private static RenveroConfig Load(string text)
        {
            var dir = Build.TempFolder();
            try
            {
                File.WriteAllText(Path.Combine(dir, "renvero.conf"), text);
                return new RenveroConfig(dir);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void PhpFcgiGivesPathAndCountHeldTo3Through128()
        {
            var config = Load("php-fcgi.set=/usr/bin/php-cgi,1\n");
            Assert.Equal("/usr/bin/php-cgi", config.PhpFcgiPath);
            Assert.Equal(3, config.PhpFcgiProcessCount);
            Assert.Equal(128, Load("php-fcgi.set=/usr/bin/php-cgi,500\n").PhpFcgiProcessCount);
            Assert.Equal(6, Load("php-fcgi.set=/usr/bin/php-cgi\n").PhpFcgiProcessCount);
        }

        [Fact]
        public void MemoryBelow256IsRaised()
        {
            Assert.Equal(256, Load("httpd.maxtotalmemory=100\n").MaxTotalMemory);
            Assert.Equal(0, Load("httpd.maxtotalmemory=0\n").MaxTotalMemory);
        }

        [Fact]
        public void CpuTimeIsHeldTo300Through14400()
        {
            Assert.Equal(300, Load("httpd.maxcputime=10\n").MaxCpuTime);
            Assert.Equal(14400, Load("httpd.maxcputime=99999\n").MaxCpuTime);
        }

        [Fact]
        public void ProcessesAreCappedAtCoresPlusOne()
        {
            Assert.Equal(Environment.ProcessorCount + 1, Load("httpd.processes=999\n").ProcessCount);
            Assert.Equal(Environment.ProcessorCount, Load("SiteLogDir=/tmp\n").ProcessCount);
        }

        [Fact]
        public void RelativeFoldersLieUnderTheInstallFolder()
        {
            var name = "sites-" + Guid.NewGuid().ToString("N");
            var sites = Directory.CreateDirectory(Platform.GetBaseDirectory() + name).FullName;
            try
            {
                var config = Load("SiteConfigDir=" + name + "\nSiteLogDir=logs\n");
                Assert.Equal(sites, config.SiteConfigDir);
                Assert.Equal(Platform.GetBaseDirectory() + "logs", config.SiteLogDir);
                Assert.Equal("", Load("SiteConfigDir=no-such-folder\n").SiteConfigDir);
            }
            finally
            {
                Directory.Delete(sites);
            }
        }

        [Fact]
        public void MissingFileThrows()
        {
            var dir = Build.TempFolder();
            try
            {
                Assert.Throws<Exception>(() => new RenveroConfig(dir));
            }
            finally
            {
                Directory.Delete(dir);
            }
        }
    }

    public class SiteConfigTests
    {
        private static SiteConfig Load(params string[] files)
        {
            var dir = Build.TempFolder();
            try
            {
                for (var i = 0; i < files.Length; i += 2)
                {
                    File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
                }
                return new SiteConfig(dir);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RootSplitsIntoVirtualAndPhysicalPaths()
        {
            var sites = Load("app", "root=/app /srv/app\n", "plain", "root=/srv/plain\n", "none", "port=81\n");
            Assert.Equal("/app/", sites.GetVirtualPath("app"));
            Assert.Equal("/srv/app/", sites.GetPhysicalPath("app"));
            Assert.Equal("/", sites.GetVirtualPath("plain"));
            Assert.Equal("/srv/plain", sites.GetPhysicalPath("plain"));
            Assert.Equal("/var/www/default/", sites.GetPhysicalPath("none"));
        }

        [Fact]
        public void PortDefaultsTo80()
        {
            var sites = Load("a", "port=8080\n", "b", "root=/ /srv\n", "c", "port=web\n", "d", "port=65535\n");
            Assert.Equal(8080, sites.GetPort("a"));
            Assert.Equal(80, sites.GetPort("b"));
            Assert.Equal(80, sites.GetPort("c"));
            Assert.Equal(80, sites.GetPort("d"));
        }

        [Fact]
        public void HttpsAddsPort443()
        {
            Assert.Equal(new[] { 8080, 443 }, Load("a", "port=8080\nusehttps=yes\n").GetPorts());
        }

        [Fact]
        public void HostsDefaultToAny()
        {
            var sites = Load("a", "port=81\n", "b", "hosts=a.test, b.test\n");
            Assert.Equal(new[] { "*" }, sites.GetHosts("a"));
            Assert.Equal(new[] { "a.test", "b.test" }, sites.GetHosts("b"));
        }

        [Fact]
        public void AppHostStringGivesEverySetting()
        {
            var sites = Load("site", "AppHost={cmd=/usr/bin/python3 -m http.server 45123; root=/tmp/app; port=45123;\n"
                + "  env=GREETING=hi,PATH=$PATH; user=nobody; errlog=/tmp/err.log; outlog=/tmp/out.log}\n");
            var host = sites.GetAppHost("site");
            Assert.Equal("site", host.AppName);
            Assert.Equal("/usr/bin/python3 -m http.server 45123", host.Command);
            Assert.Equal("/tmp/app", host.WorkRoot);
            Assert.Equal(45123, host.Port);
            Assert.Equal("GREETING=hi,PATH=$PATH", host.Environment);
            Assert.Equal("nobody", host.User);
            Assert.Equal("/tmp/err.log", host.ErrorLog);
            Assert.Equal("/tmp/out.log", host.OutputLog);
            Assert.Equal("/usr/bin", Load("s", "AppHost={cmd=/usr/bin/app; port=x}").GetAppHost("s").WorkRoot);
        }

        [Fact]
        public void HiddenAndBackupFilesAreSkipped()
        {
            var sites = Load("site", "port=81\n", ".hidden", "port=82\n", "~lock", "port=83\n", "site~", "port=84\n");
            Assert.Equal(new[] { "site" }, sites.SiteNames);
            Assert.Equal(0, Load().SiteCount);
        }
    }
}
