using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace Hosting.Tests
{
    /// <summary>
    /// A copy of the build output in a folder of its own, with its own renvero.conf and site files,
    /// whose server is started with `mono renvero.exe` and which ends all it started on Dispose.
    /// </summary>
    internal sealed class Server : IDisposable
    {
        public const string PidFile = "/var/run/jexus/renvero.pid";
        public readonly string Folder;
        private static readonly Random random = new Random();

        public Server(string conf, params string[] sites)
        {
            Folder = Build.TempFolder("renvero-");
            Copy(Build.OutDir, Folder);
            File.Delete(Path.Combine(Folder, "siteconf", "default"));
            File.WriteAllText(Path.Combine(Folder, "renvero.conf"), "SiteConfigDir=siteconf\nSiteLogDir=log\n" + conf);
            for (var i = 0; i < sites.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(Folder, "siteconf", sites[i]), sites[i + 1]);
            }
        }

        private static void Copy(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (var dir in Directory.GetDirectories(from))
            {
                Copy(dir, Directory.CreateDirectory(Path.Combine(to, Path.GetFileName(dir))).FullName);
            }
        }

        /// <summary>
        /// A port above 20000 that nothing holds, below the range the kernel picks client ports
        /// from (32768 up), since the server kills whatever holds a port it binds.
        /// </summary>
        public static int FreePort()
        {
            while (true)
            {
                var port = random.Next(20001, 32768);
                try
                {
                    var listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
        }

        public string Log
        {
            get
            {
                var file = Path.Combine(Folder, "log", "renvero.log");
                return File.Exists(file) ? File.ReadAllText(file) : "";
            }
        }

        public static int Pid
        {
            get
            {
                int pid;
                return File.Exists(PidFile) && int.TryParse(File.ReadAllText(PidFile), out pid) ? pid : 0;
            }
        }

        /// <summary>
        /// Starts the server in the background, as its users do, and waits for its start-up line.
        /// </summary>
        public Process Start(string program = "mono", string args = "renvero.exe")
        {
            var started = Log.Split('\n').Count(l => l.Contains("start-up success"));
            var process = Process.Start(new ProcessStartInfo(program, args)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            Wait.Until(() => Log.Split('\n').Count(l => l.Contains("start-up success")) > started, 30, "start-up success in renvero.log");
            // The server sets up its signal handlers a second after that line; a stop signal
            // before then ends it at once.
            Thread.Sleep(1500);
            return process;
        }

        public string Command(string args)
        {
            return Build.Run("mono", "renvero.exe " + args, Folder);
        }

        /// <summary>
        /// True while the process exists and has not exited (a zombie has).
        /// </summary>
        public static bool Alive(int pid)
        {
            try
            {
                var stat = File.ReadAllText("/proc/" + pid + "/stat");
                return stat.Substring(stat.LastIndexOf(')') + 2)[0] != 'Z';
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// The live children of the server whose command line starts with that title.
        /// </summary>
        public static List<int> Children(string title)
        {
            var parent = Pid.ToString();
            return AllProcesses().Where(pid =>
            {
                try
                {
                    var stat = File.ReadAllText("/proc/" + pid + "/stat");
                    return stat.Substring(stat.LastIndexOf(')') + 4).StartsWith(parent + " ") && Alive(pid)
                        && File.ReadAllText("/proc/" + pid + "/cmdline").StartsWith(title);
                }
                catch (IOException)
                {
                    return false;
                }
            }).ToList();
        }

        /// <summary>
        /// The environment a process was started with.
        /// </summary>
        public static Dictionary<string, string> Environment(int pid)
        {
            return File.ReadAllText("/proc/" + pid + "/environ").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries)
                .ToDictionary(e => e.Substring(0, e.IndexOf('=')), e => e.Substring(e.IndexOf('=') + 1));
        }

        /// <summary>
        /// The real user id a process runs as.
        /// </summary>
        public static int UserId(int pid)
        {
            var line = File.ReadAllLines("/proc/" + pid + "/status").First(l => l.StartsWith("Uid:"));
            return int.Parse(line.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries)[1]);
        }

        /// <summary>
        /// One HTTP request to 127.0.0.1 on that port; returns the whole reply.
        /// </summary>
        public static string Get(int port, string path = "/")
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 10000;
                var request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: test\r\n\r\n");
                stream.Write(request, 0, request.Length);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// The pids of the processes running in this copy, whatever started them.
        /// </summary>
        public List<int> Processes()
        {
            return AllProcesses().Where(pid => UnixPath.TryReadLink("/proc/" + pid + "/cwd") == Folder && Alive(pid)).ToList();
        }

        private static IEnumerable<int> AllProcesses()
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (int.TryParse(Path.GetFileName(dir), out pid))
                {
                    yield return pid;
                }
            }
        }

        public void Dispose()
        {
            if (Alive(Pid))
            {
                Command("--stop");
            }
            foreach (var pid in Processes())
            {
                Syscall.kill(pid, Signum.SIGKILL);
            }
            Directory.Delete(Folder, true);
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Waits up to that many seconds for the condition, failing with what was awaited.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds, string what)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    throw new Xunit.Sdk.XunitException("Not within " + seconds + " s: " + what);
                }
                Thread.Sleep(250);
            }
        }
    }
}
