/*
 * Tests of per-site jobs: an app host started, restarted and stopped by command line and over
 * InfoSocket, the environment it gets, PHP served over the FastCGI socket, processes running as
 * the configured user, and a host assembly installed into the GAC. Most checks poll with
 * Wait.Until, because the server restarts and ends processes in the background. Answers is the
 * probe for whether something is listening on an app host's port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Mono.Unix.Native;
using Xunit;

namespace Hosting.Tests
{
    public class SiteJobTests
    {
        private const string Python = "/usr/bin/python3";
        private const string Php = "jexus: php worker process";

        /// <summary>
        /// Python's http.server replies with HTTP/1.0, so a match means the app host answered; a
        /// refused connection gives false instead of an exception, which lets polling loops wait
        /// for a port to open or close.
        /// </summary>
        private static bool Answers(int port)
        {
            try
            {
                return Server.Get(port).StartsWith("HTTP/1.0 200");
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void ReappAndStopOfASiteReachTheRunningServer()
        {
            int port = Server.FreePort(), appPort = Server.FreePort();
            // Holds the app host's port before the server starts, and the test expects the server
            // to end this holder within 5 seconds of starting.
            var holder = Process.Start(new ProcessStartInfo(Python, "-m http.server " + appPort) { UseShellExecute = false, WorkingDirectory = "/tmp" });
            Wait.Until(() => Answers(appPort), 10, "the process holding the app host's port");
            using (var server = new Server("httpd.processes=1\n", "site",
                "port=" + port + "\nAppHost={cmd=" + Python + " -m http.server " + appPort + "; root=/tmp; port=" + appPort + "}\n"))
            {
                var process = server.Start();
                Assert.True(holder.WaitForExit(5000));
                // Single requires the app host to be the only python child, which also shows the
                // holder was not adopted.
                var app = Server.Children(Python).Single();
                Assert.True(Answers(appPort));

                Assert.Contains("OK!", server.Command("--reapp site"));
                // Reapp must replace the app host with a new pid, not keep the old one.
                Assert.NotEqual(app, Server.Children(Python).Single());
                Wait.Until(() => Answers(appPort), 10, "the app host started again");
                // The site's replies carry its state: information while the host runs, warning
                // once the site is stopped.
                Assert.Contains("notice=information site", Server.Get(port));

                Assert.Contains("OK!", server.Command("--stop site"));
                Assert.Empty(Server.Children(Python));
                Wait.Until(() => !Answers(appPort), 10, "the app host's port closed");
                Assert.Contains("notice=warning site", Server.Get(port));
                Assert.Contains("OK!", server.Command("--reapp site"));
                app = Server.Children(Python).Single();

                var sleeper = Process.Start("sleep", "100");
                // The kill command over the info socket ends any pid it is given, here one the
                // server never started.
                Assert.True(InfoSocket.SendCommand("kill", sleeper.Id.ToString()));
                Assert.True(sleeper.WaitForExit(5000));

                // After the server exits, its app host must be gone too, and a later reapp has no
                // running server to reach, so it fails.
                Assert.True(InfoSocket.RequestExit());
                Assert.True(process.WaitForExit(15000));
                Assert.False(Server.Alive(app));
                Assert.Contains("Failure!", server.Command("--reapp site"));
            }
            // Reapp without a site name prints only the usage line.
            Assert.Equal("mono renvero.exe --reapp [sitename]", Build.Run("mono", "renvero.exe --reapp").Trim());
        }

        [Fact]
        public void AppHostIsStartedAgainWithItsEnvironment()
        {
            using (var server = new Server("httpd.processes=1\n", "site",
                "port=" + Server.FreePort() + "\nAppHost={cmd=/bin/sleep 600; env=GREETING=hi,PATH=$PATH,HOME=,JUNK}\n",
                "broken", "port=" + Server.FreePort() + "\nAppHost={cmd=/no/such/program; root=/tmp}\n",
                "lost", "port=" + Server.FreePort() + "\nAppHost={cmd=/bin/sleep 600; root=/no/such/folder}\n"))
            {
                // A host that cannot start leaves no forked copy of the server running.
                server.Start();
                // Reapp of a site whose root folder is missing still reports OK.
                Assert.Contains("OK!", server.Command("--reapp lost"));
                var self = File.ReadAllText("/proc/" + Server.Pid + "/cmdline");
                // A copy of the server left behind by a host that failed to start would have the
                // same command line, so none may remain.
                Wait.Until(() => Server.Children(self).Count == 0, 10, "no copy of the server among its children");
                var app = Server.Children("/bin/sleep").Single();
                var env = Server.Environment(app);
                // The port handed to the host lies in 40000 to 59999 and is repeated in
                // ASPNETCORE_URLS.
                var port = int.Parse(env["APPHOST_PORT_site"]);
                Assert.InRange(port, 40000, 59999);
                Assert.Equal("http://127.0.0.1:" + port, env["ASPNETCORE_URLS"]);
                Assert.Equal("hi", env["GREETING"]);
                Assert.Equal(System.Environment.GetEnvironmentVariable("PATH"), env["PATH"]);
                Assert.False(env.ContainsKey("HOME"));
                Assert.False(env.ContainsKey("JUNK"));

                Syscall.kill(app, Signum.SIGKILL);
                // Waits up to 30 seconds for a new host; the checks after it show the restart
                // keeps the same port and variables.
                Wait.Until(() => Server.Children("/bin/sleep").Any(pid => pid != app), 30, "the app host started again");
                env = Server.Environment(Server.Children("/bin/sleep").Single());
                Assert.Equal("http://127.0.0.1:" + port, env["ASPNETCORE_URLS"]);
                Assert.Equal("hi", env["GREETING"]);
            }
        }

        [Fact]
        public void PhpRunsAFileOverTheFastCgiSocket()
        {
            using (var server = new Server("php-fcgi.set=/usr/bin/php-cgi,4\n", "site", "port=" + Server.FreePort() + "\n"))
            {
                var script = Path.Combine(server.Folder, "answer.php");
                File.WriteAllText(script, "<?php echo 6*7;");
                // Passed to env, this sets the FastCGI variables and then runs cgi-fcgi against
                // the server's PHP socket.
                var request = "SCRIPT_FILENAME=" + script + " REQUEST_METHOD=GET cgi-fcgi -bind -connect /var/run/jexus/phpsvr";
                server.Start();
                // The reply ends with the blank line closing the headers, then the script's
                // output.
                Assert.EndsWith("\r\n\r\n42", Build.Run("env", request));

                var php = Server.Children(Php).Single();
                // SIGTERM, not SIGKILL, and the server must still start php-cgi again and serve
                // the same script.
                Syscall.kill(php, Signum.SIGTERM);
                Wait.Until(() => Server.Children(Php).Any(pid => pid != php), 30, "php-cgi started again");
                Assert.EndsWith("42", Build.Run("env", request));

                server.Command("--stop");
                // pgrep prints nothing once no process title starts with the PHP worker title.
                Wait.Until(() => Build.Run("pgrep", "-f \"^" + Php + "\"") == "", 10, "every php-cgi process ended");
            }
        }

        [Fact]
        public void WorkersPhpAndAppHostRunAsTheConfiguredUser()
        {
            using (var server = new Server("httpd.user=nobody\nhttpd.processes=2\nphp-fcgi.set=/usr/bin/php-cgi,3\n", "site",
                "port=" + Server.FreePort() + "\nAppHost={cmd=/bin/sleep 600; user=nobody}\n"))
            {
                var script = Path.Combine(server.Folder, "answer.php");
                File.WriteAllText(script, "<?php echo 6*7;");
                server.Start();
                var nobody = Syscall.getpwnam("nobody");
                var processes = Server.Children("jexus: httpd worker").Concat(Server.Children(Php)).Concat(Server.Children("/bin/sleep")).ToList();
                // Workers, PHP workers and the app host together come to four processes, and each
                // of them must run with the uid of nobody.
                Assert.Equal(4, processes.Count);
                Assert.All(processes, pid => Assert.Equal((int)nobody.pw_uid, Server.UserId(pid)));
                var env = Server.Environment(Server.Children("/bin/sleep").Single());
                // HOME, USER and LOGNAME come from that user's passwd entry, not from the server's
                // own environment.
                Assert.Equal(nobody.pw_dir, env["HOME"]);
                Assert.Equal("nobody", env["USER"]);
                Assert.Equal("nobody", env["LOGNAME"]);

                // The FastCGI socket and the ASP.NET temp folder are the workers' user's alone, and
                // that user reaches php-cgi.
                foreach (var path in new[] { "/var/run/jexus/phpsvr", "/tmp/renvero-asp-temp" })
                {
                    Stat stat;
                    Assert.Equal(0, Syscall.stat(path, out stat));
                    Assert.Equal(nobody.pw_uid, stat.st_uid);
                    // Others have no permission bits at all on these paths.
                    Assert.Equal((FilePermissions)0, stat.st_mode & FilePermissions.S_IRWXO);
                }
                Assert.EndsWith("42", Build.Run("runuser", "-u nobody -- env SCRIPT_FILENAME=" + script + " REQUEST_METHOD=GET cgi-fcgi -bind -connect /var/run/jexus/phpsvr"));
            }
        }

        [Fact]
        public void HostAssemblyBesideTheServerIsInstalledInTheGac()
        {
            // Every run of renvero.exe in that folder, the stop on Dispose too, installs the
            // assembly, so it is removed from the GAC only after the server's folder is gone.
            try
            {
                using (var server = new Server("", "site", "port=" + Server.FreePort() + "\n"))
                {
                    // sn -k makes a key pair so that mcs can build a strong-named jxAspx.dll,
                    // since the GAC accepts only strong-named assemblies.
                    Build.Run("sn", "-k host.snk", server.Folder);
                    File.WriteAllText(Path.Combine(server.Folder, "host.cs"), "public class Host {}");
                    Build.Run("mcs", "-target:library -keyfile:host.snk -out:jxAspx.dll host.cs", server.Folder);
                    server.Start();
                    // Starting the server from that folder installs the assembly, so gacutil lists
                    // exactly one item.
                    Assert.Contains("Number of items = 1", Build.Run("gacutil", "-l jxAspx"));
                }
            }
            finally
            {
                Build.Run("gacutil", "-u jxAspx");
            }
        }
    }
}
