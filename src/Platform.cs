using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Mono.Unix;
using Mono.Unix.Native;

namespace Hosting
{
    /// <summary>
    /// Facts about the running system and this process, each read when asked.
    /// </summary>
    internal static class Platform
    {
        /// <summary>
        /// Now, as whole seconds of Unix time.
        /// </summary>
        public static long getNowUnixTime()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Now, as milliseconds of Unix time.
        /// </summary>
        public static long getNowUnixTimeMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// The folder of renvero.exe, ending in '/', so file names can be appended to it.
        /// </summary>
        public static string GetBaseDirectory()
        {
            string folder = Path.GetDirectoryName(typeof(Platform).Assembly.Location);
            return folder.EndsWith("/") ? folder : folder + "/";
        }

        public static bool IsLinux()
        {
            Utsname name;
            return Syscall.uname(out name) == 0 && name.sysname == "Linux";
        }

        /// <summary>
        /// The full path of the first file of that name in a PATH folder, or "" when none.
        /// </summary>
        public static string FindProgram(string name)
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string folder in path.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string file = Path.Combine(folder, name);
                if (File.Exists(file))
                {
                    return file;
                }
            }
            return "";
        }

        public static bool IsProcessAlive(int pid)
        {
            return Syscall.kill(pid, 0) == 0;
        }

        /// <summary>
        /// The pids that hold a TCP socket (IPv4 or IPv6) bound to that local port: the socket
        /// inodes come from /proc/net/tcp and tcp6, their owners from the links in /proc/*/fd.
        /// </summary>
        public static List<int> GetPortOwnerPids(ushort port)
        {
            HashSet<string> inodes = new HashSet<string>();
            foreach (string table in new string[] { "/proc/net/tcp", "/proc/net/tcp6" })
            {
                if (!File.Exists(table))
                {
                    continue;
                }
                string[] lines = File.ReadAllLines(table);
                // Columns: sl local_address rem_address st ... inode (the tenth); an address is
                // HEXIP:HEXPORT.
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] cols = lines[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (cols.Length < 10 || cols[9] == "0")
                    {
                        continue;
                    }
                    string local = cols[1];
                    if (Convert.ToInt32(local.Substring(local.IndexOf(':') + 1), 16) == port)
                    {
                        inodes.Add("socket:[" + cols[9] + "]");
                    }
                }
            }

            List<int> pids = new List<int>();
            if (inodes.Count == 0)
            {
                return pids;
            }
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid))
                {
                    continue;
                }
                string[] fds;
                try
                {
                    fds = Directory.GetFileSystemEntries(dir + "/fd");
                }
                catch
                {
                    continue;
                }
                foreach (string fd in fds)
                {
                    string target = UnixPath.TryReadLink(fd);
                    if (target != null && inodes.Contains(target))
                    {
                        pids.Add(pid);
                        break;
                    }
                }
            }
            return pids;
        }

        /// <summary>
        /// Physical memory in bytes, from MemTotal in /proc/meminfo.
        /// </summary>
        public static long getTotalInMemory()
        {
            foreach (string line in File.ReadAllLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemTotal:"))
                {
                    string[] parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    return long.Parse(parts[1]) * 1024;
                }
            }
            return 0;
        }

        /// <summary>
        /// True while pid is a live (not zombie) process whose parent is this process.
        /// </summary>
        public static bool isPidOfThisProgram(int pid)
        {
            string stat;
            try
            {
                stat = File.ReadAllText("/proc/" + pid + "/stat");
            }
            catch
            {
                return false;
            }
            // The command name in parentheses may hold spaces, so fields are counted after it:
            // state, then the parent pid.
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            return fields[0] != "Z" && fields[1] == Syscall.getpid().ToString();
        }

        /// <summary>
        /// The kernel's major, minor and revision numbers, from uname's release such as
        /// "6.1.0-18-amd64"; false when it cannot be read.
        /// </summary>
        public static bool getKernelInfo(ref int major, ref int minor, ref int rev)
        {
            Utsname name;
            if (Syscall.uname(out name) != 0)
            {
                return false;
            }
            string[] parts = name.release.Split('.', '-');
            return parts.Length >= 3 && int.TryParse(parts[0], out major)
                && int.TryParse(parts[1], out minor) && int.TryParse(parts[2], out rev);
        }

        /// <summary>
        /// The number of worker processes when httpd.processes is not set: one per core.
        /// </summary>
        public static int CAN_CREATE_PROCESS
        {
            get { return Environment.ProcessorCount; }
        }

        /// <summary>
        /// Whether the assembly in that file has its name in Mono's GAC; false for a missing file.
        /// </summary>
        public static bool IsAssemblyInstalled(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            string name = AssemblyName.GetAssemblyName(path).Name;
            // mscorlib lies in <prefix>/lib/mono/4.5, the GAC in <prefix>/lib/mono/gac.
            string monoLib = Path.GetDirectoryName(Path.GetDirectoryName(typeof(object).Assembly.Location));
            return Directory.Exists(Path.Combine(monoLib, "gac", name));
        }

        /// <summary>
        /// Installs the assembly in Mono's GAC with gacutil; true when gacutil succeeds.
        /// </summary>
        public static bool InstallAssembly(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            using (Process gacutil = Process.Start(new ProcessStartInfo("gacutil", "-i \"" + path + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                gacutil.StandardOutput.ReadToEnd();
                gacutil.WaitForExit();
                return gacutil.ExitCode == 0;
            }
        }

        /// <summary>
        /// The runtime and operating system this process runs on, such as
        /// "(Mono 6.8.0.105; Linux 6.1.0-18-amd64 x86_64)".
        /// </summary>
        public static string GetRuntimeInfo()
        {
            string runtime = ".NET Framework " + Environment.Version;
            Type mono = Type.GetType("Mono.Runtime");
            if (mono != null)
            {
                runtime = "Mono " + mono.GetMethod("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            Utsname name;
            string os = Syscall.uname(out name) == 0 ? name.sysname + " " + name.release + " " + name.machine : Environment.OSVersion.ToString();
            return "(" + runtime + "; " + os + ")";
        }
    }
}
