using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using Mono.Unix.Native;
using System.Threading;
using System.Net.Sockets;

namespace Hosting
{
	/// <summary>
	/// Forks and supervises an application host process
	/// </summary>
	internal class ProcessHost
	{
		[DllImport("libc", SetLastError = true)]
		static extern int fork();

		private int _pid;
		private SiteConfig.AppHostSettings _cfg;
		private long startTime;

		public SiteConfig.AppHostSettings Settings
		{
			get { return _cfg; }
			private set { _cfg = value; }
		}

		public ProcessHost(SiteConfig.AppHostSettings cfg)
		{
			this.Settings = cfg;
		}

		[DllImport("libc", SetLastError = true)]
		static extern int chdir([MarshalAs(UnmanagedType.LPStr)] string dirname);

		/// <summary>
		/// Pids below 3 are never signalled; kill with pid 0 or 1 would hit the whole process group
		/// or init.
		/// </summary>
		private static void killPid(int pid)
		{
			if (pid < 3)
			{
				return;
			}

			// Retries only when the call was interrupted by a signal; any other error (for example
			// no such process) ends the attempt.
			while (Syscall.kill(pid, Signum.SIGKILL) != 0)
			{
				if (Stdlib.GetLastError() == Errno.EINTR)
				{
					Thread.Sleep(1);
					continue;
				}

				return;
			}

			// Gives the killed process a moment to die before a single non-blocking reap, so a
			// direct child does not linger as a zombie.
			Thread.Sleep(100);
			int stat_loc;
			Syscall.waitpid(pid, out stat_loc, WaitOptions.WNOHANG);
		}

		/// <summary>
		/// With a configured port, whatever already holds that port is killed first; with no port,
		/// a free one is picked. Either way the host process is forked last.
		/// </summary>
		public void ResolvePorts()
		{
			if (this.Settings.Port > 0)
			{
				var localhostSharing = Platform.GetPortOwnerPids(
					(ushort)this.Settings.Port);
				if (localhostSharing != null)
				{
					if (localhostSharing.Count > 0)
					{
						foreach (var item in localhostSharing)
						{
							// Pids 4 and below are skipped, so system processes are never killed
							// here.
							if (item > 4)
							{
								killPid(item);
							}
						}
					}
				}
			}
			else
			{
				// Seeding from the object's hash spreads the starting point, so several hosts are
				// unlikely to probe the same port first.
				var r = new Random(this.GetHashCode());

				// Find a free local port for the application
				for (var port = r.Next(40000, 50000); port < 60000; port++)
				{
					// A failed connect (fd below 1) is taken to mean nothing listens there, so the
					// port counts as free. The search starts between 40000 and 49999 and stops
					// before 60000; if every port answers, Port stays 0.
					var remotefd = SocketNative.ConnectTcp("127.0.0.1", port, 1000);
					if (remotefd < 1)
					{
						var so = string.Format("ASPNETCORE_URLS=http://127.0.0.1:{0}",
							port.ToString());
						var en = Settings.Environment;
						if (string.IsNullOrEmpty(en))
						{
							en = so;
						}
						else
						{
							// Environment is a comma-separated list, so the URL entry is appended
							// with a comma rather than replacing what was configured.
							en = en + "," + so;
						}

						Settings.Environment = en;
						Settings.Port = port;
						Environment.SetEnvironmentVariable("APPHOST_PORT_" + Settings.AppName, port.ToString());
						break;
					}

					// A connect that succeeded means the port is in use; the probe socket is
					// closed and the next port is tried.
					SocketNative.Shutdown(remotefd, 2);
					SocketNative.Close(remotefd);
				}
			}

			// In the child, doFork never returns: it runs the command or exits.
			this._pid = doFork();
		}

		/// <summary>
		/// Kill myself
		/// </summary>
		public void StopChild()
		{
			// A pid of 0 or 1 means no child is running (or the value is unsafe to signal), so
			// nothing is killed.
			if (this._pid < 2)
			{
				return;
			}

			while (Syscall.kill(this._pid, Signum.SIGKILL) == -1)
			{
				if (Stdlib.GetLastError() == Errno.EINTR)
				{
					Thread.Sleep(1);
					continue;
				}

				break;
			}

			int status;
			Syscall.waitpid(this._pid, out status, 0);
			this._pid = 0;
		}

		/// <summary>
		/// Check this process is running?
		/// </summary>
		public void RestartIfExited()
		{
			// A negative pid disables supervision for this host.
			if (this._pid < 0)
			{
				return;
			}

			// exited or running?
			if (this._pid > 0)
			{
				int status = 0;
				// With WNOHANG, a return of 0 means the child is still running.
				if (Syscall.waitpid(this._pid, out status, WaitOptions.WNOHANG) == 0)
				{
					return;
				}

				// check error
				if (Stdlib.GetLastError() == Errno.EINTR)
				{
					return;
				}
			}

			// rate limit here - dont try to restart it too often
			// otherwise it uses a lot of CPU
			if (Platform.getNowUnixTimeMs() - startTime < 180)
			{
				return;
			}

			this._pid = doFork();

			if (this._pid > 0)
			{
				startTime = Platform.getNowUnixTimeMs();
			}
		}

		/// <summary>
		/// Fork an application host process
		/// </summary>
		/// <returns>The pid.</returns>
		private int doFork()
		{
			var pid = fork();
			if (pid != 0)
			{
				// parent, fork returned the pid of the child; a failed fork gives 0, so the host is
				// started again later
				return Math.Max(pid, 0);
			}

			// child
			Syscall.setsid();

			if (!string.IsNullOrEmpty(Settings.User))
			{
				EnvironmentLoader.Load(Settings.User, true);
			}

			if (!string.IsNullOrEmpty(Settings.WorkRoot))
			{
				// A root that cannot be entered ends the child, like a command that cannot run.
				try
				{
					Environment.CurrentDirectory = Settings.WorkRoot;
				}
				catch
				{
					Stdlib.exit(1);
				}

				// *nix
				chdir(Settings.WorkRoot);

			}
			// fromFd is kept for stdout and stderr below; every other inherited descriptor from 4
			// up is closed, while 3 is left open.
			var fromFd = Syscall.open("/dev/null", OpenFlags.O_RDWR, (FilePermissions)0);

			// close FDs 4 and above
   for (int i = 4, max = (int)Syscall.sysconf(SysconfName._SC_OPEN_MAX); i < max; i++)
			{
				if (i != fromFd)
				{
					Syscall.close(i);
				}
			}

			var err_fd = 0;
			var out_fd = 0;

			if (!string.IsNullOrEmpty(Settings.ErrorLog))
			{
				if (File.Exists(Settings.ErrorLog))
				{
					// An existing log is renamed with a timestamp suffix so each start writes a
					// fresh file. The "yyy" year pattern gives at least three digits.
					File.Move(Settings.ErrorLog,
						Settings.ErrorLog + "-"
						+ DateTime.Now.ToString("yyy_MM_dd-HH_mm_ss"));
				}

				err_fd = Syscall.open(Settings.ErrorLog,
					OpenFlags.O_RDWR | OpenFlags.O_CREAT | OpenFlags.O_APPEND,
					FilePermissions.DEFFILEMODE);
			}

			if (!string.IsNullOrEmpty(Settings.OutputLog))
			{
				if (File.Exists(Settings.OutputLog))
				{
					File.Move(Settings.OutputLog,
						Settings.OutputLog + "-"
						+ DateTime.Now.ToString("yyy_MM_dd-HH_mm_ss"));
				}

				out_fd = Syscall.open(Settings.OutputLog,
					OpenFlags.O_RDWR | OpenFlags.O_CREAT | OpenFlags.O_APPEND,
					FilePermissions.DEFFILEMODE);
			}

			// stderr and stdout go to their log file when one opened, otherwise to /dev/null.
			if (err_fd > 0)
			{
				Syscall.dup2(err_fd, 2);
				Syscall.close(err_fd);
			}
			else if (fromFd > 0)
			{
				Syscall.dup2(fromFd, 2);
			}

			if (out_fd > 0)
			{
				Syscall.dup2(out_fd, 1);
				Syscall.close(out_fd);
			}
			else if (fromFd > 0)
			{
				Syscall.dup2(fromFd, 1);
			}

			if (fromFd > 0)
			{
				Syscall.close(fromFd);
			}

			// Sets the variables in this process so that execvp passes them to the new program.
			doEnvironmentVariables(this.Settings.Environment);
			// try to launch daemon process now
			try
			{
				// The command is split on spaces only; an argument containing spaces cannot be
				// passed.
				var targs = this.Settings.Command.Split(
					new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (Syscall.execvp(targs[0], targs) == -1)
				{
					// On exec failure the error is written to both stderr and stdout, which may be
					// the log files.
					var errno = Stdlib.GetLastError();
					var serr = "Error: Start '" + targs[0] + "' failed. Errno:" + errno.ToString() + "\n";
					var berr = Encoding.ASCII.GetBytes(serr);
					unsafe
					{
						fixed (byte* p = berr)
						{
							int result = (int)Syscall.write(2, p, (ulong)berr.Length);
							result = (int)Syscall.write(1, p, (ulong)berr.Length);
						}
					}
				}
			}
			catch
			{
				Environment.Exit(1);
			}

			// Only reached in a child whose exec failed, which ends here.
			Stdlib.exit(1);
			return 0;
		}

		/// <summary>
		/// Sets the environment.
		/// </summary>
		/// <param name='varlist'>
		/// Format: name[=value][,name[=value]]
		/// </param>
		private static void doEnvironmentVariables(string varlist)
		{
			if (string.IsNullOrEmpty(varlist))
			{
				return;
			}

			// Known $NAME tokens are replaced by the current value before splitting; a variable
			// that is unset or empty leaves its token unchanged.
			string[] knowns = new string[] { "$PATH", "$LD_LIBRARY_PATH", "$LOGNAME", "$USER", "$TERM", "$SHELL" };
			var tval = "";
			foreach (var n in knowns)
			{
				if (varlist.IndexOf(n) != -1)
				{
					tval = Environment.GetEnvironmentVariable(n.Substring(1));
					if (!string.IsNullOrEmpty(tval))
					{
						varlist = varlist.Replace(n, tval);
					}
				}
			}

			var pairs = varlist.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

			foreach (var p in pairs)
			{
				var index = p.IndexOf('=');
				// Entries without '=' or with '=' first are skipped; "NAME=" with nothing after it
				// removes NAME.
				if (index < 1)
				{
					continue;
				}

				var name = p.Substring(0, index).Trim();
				if (string.IsNullOrEmpty(name))
				{
					continue;
				}

				string val = null;
				if (index != p.Length - 1)
				{
					val = p.Substring(index + 1).Trim();
				}

				Environment.SetEnvironmentVariable(name, val, EnvironmentVariableTarget.Process);
			}
		}
	}
}
