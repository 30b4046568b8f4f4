/*
 * Starts one state-service child process and keeps it alive. Initialize chooses state4.conf or
 * state2.conf in the base directory from the runtime version, then forks. The child detaches and
 * execs mono, or jwss when __RENVERO_SELF_RUNNING is set, passing the config path in
 * ASP_STATE_CONFIG_FILE. The static _pid is shared by all methods: above 0 is the running child, 0
 * means no child, and -1 means no config file, which disables restarting. RestartIfExited polls
 * without blocking and re-runs Initialize; StopService kills the child and reaps it.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using Mono.Unix.Native;

namespace Hosting
{
	/// <summary>
	/// Launches and supervises the ASP.NET state service process.
	/// </summary>
	internal class StateServiceLauncher
	{
		private static int _pid = 0;

		/// <summary>
		/// The mono runtime version.
		/// </summary>
		private static string vValue = "";

		/// <summary>
		/// The config path
		/// </summary>
		private static string cValue = "";
		[DllImport("libc", SetLastError = true)]
		static extern int fork();

		/// <summary>
		/// This is set when the class loads, so no restart happens within 30 clock units of that
		/// moment.
		/// </summary>
		private static long lastStartTime = Platform.getNowUnixTime();

		public static void Initialize(string monoVer)
		{
			if (_pid > 0)
			{
				return;
			}

			vValue = monoVer;
			if (!string.IsNullOrEmpty(monoVer) && monoVer.StartsWith("v4"))
			{
				cValue = Path.GetFullPath(Platform.GetBaseDirectory() + "state4.conf");
			}
			else
			{
				cValue = Path.GetFullPath(Platform.GetBaseDirectory() + "state2.conf");
			}

			if (!File.Exists(cValue))
			{
				// With -1, RestartIfExited returns at once, so a missing config file is never
				// retried.
				_pid = -1;
				return;
			}

			_pid = doFork(vValue);
		}

		public static void StopService()
		{
			if (_pid < 2)
			{
				return;
			}

			while (Syscall.kill(_pid, Signum.SIGKILL) == -1)
			{
				if (Stdlib.GetLastError() == Errno.EINTR)
				{
					Thread.Sleep(1);
					continue;
				}

				break;
			}

			int status;
			Syscall.waitpid(_pid, out status, 0);
			_pid = 0;
		}

		public static void RestartIfExited()
		{
			if (_pid < 0)
			{
				return;
			}

			// exited or running?
			var status = 0;
			if (_pid > 0)
			{
				// A result of 0 means the child is still running. Any other result, including an
				// error, falls through to a restart.
				if (Syscall.waitpid(_pid, out status, WaitOptions.WNOHANG) == 0)
				{
					return;
				}
			}
			// rate limit here - dont try to restart it too often
			// otherwise it uses a lot of CPU 
			if (Platform.getNowUnixTime() - lastStartTime < 30)
			{
				return;
			}

			// This is cleared so that the _pid > 0 guard in Initialize does not skip the new fork.
			_pid = 0;
			Initialize(vValue);
			lastStartTime = Platform.getNowUnixTime();
		}

		/// <summary>
		/// Forks the state service process.
		/// </summary>
		/// <returns>The pid.</returns>
		private static int doFork(string monoVersion)
		{
			var pid = fork();
			if (pid != 0)
			{
				// parent
				return pid;
			}

			// child
			Syscall.setsid();

			// connect /dev/null
			var fd = Syscall.open("/dev/null", OpenFlags.O_RDWR, (FilePermissions)0);
			// After these dup2 calls, stdin, stdout and stderr all point at /dev/null, so the
			// closing loop from 3 up leaves only them open.
			if (fd != -1)
			{
				Syscall.dup2(fd, 0);
				Syscall.dup2(fd, 1);
				Syscall.dup2(fd, 2);
				if (fd > 2)
				{
					Syscall.close(fd);
				}
			}

			// close FDs 3 and above (keep 0,1,2 following UNIX convention)
			for (int i = 3, max = (int)Syscall.sysconf(SysconfName._SC_OPEN_MAX); i < max; i++)
			{
				Syscall.close(i);
			}

			if (!string.IsNullOrEmpty(monoVersion))
			{
				Environment.SetEnvironmentVariable(
					"MONO_ENV_OPTIONS",
					string.Format("--runtime={0}", monoVersion),
					EnvironmentVariableTarget.Process);
			}

			Environment.SetEnvironmentVariable(
				"ASP_STATE_CONFIG_FILE",
				cValue, EnvironmentVariableTarget.Process);

			var exeFile = "mono";
			var v = Environment.GetEnvironmentVariable("__RENVERO_SELF_RUNNING");

			if (!string.IsNullOrEmpty(v))
			{
				exeFile = Path.Combine(Platform.GetBaseDirectory(), "jwss");
			}

			var ret = 0;
			try
			{
				// argv[0] is only the process title; the assembly to run is argv[1].
				ret = Syscall.execvp(
						exeFile,
						new string[] { "jexus: asp state service", "renveroState.exe" });
			}
			catch
			{
				Stdlib.exit(-1);
				return -1;
			}

			// This is reached only if execvp returned, so the child ends with its result.
			Stdlib.exit(ret);
			return ret;
		}
	}
}
