/*
 * Forks a detached process that runs the log service assembly and tracks it in the static
 * childPid, where 0 means no child. ReapChild and EnsureChildRunning both start it through
 * SpawnChild, wait 200 ms, and clear childPid if a non-blocking waitpid shows it already exited.
 * EnsureChildRunning also restarts a dead child, but no sooner than 180 after the last surviving
 * start. StopChild signals SIGUSR1 and escalates to SIGKILL.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Mono.Unix.Native;

namespace Hosting {
  internal static class DaemonLauncher {
    [DllImport("libc", SetLastError = true)]
    private static extern int fork();

    [DllImport("libc", SetLastError = true)]
    private static extern int execvp([MarshalAs(UnmanagedType.LPStr)] string path, string[] argv);

    private static int childPid;

    /// <summary>
    /// Set only when a new child outlives its first 200 ms; since it starts at 0, the first
    /// EnsureChildRunning call can spawn at once.
    /// </summary>
    private static long lastStartTime;

    public static void ReapChild() {
      childPid = SpawnChild();
      if (childPid < 1) {
        childPid = 0;
        return;
      }
      Thread.Sleep(200);

      int status;
      var res = Syscall.waitpid(childPid, out status, WaitOptions.WNOHANG);
      if (res == childPid) {
        childPid = 0;
      }
    }

    public static void StopChild() {
      if (childPid < 2) {
        return;
      }
      Syscall.kill(childPid, Signum.SIGUSR1);
      int status;
      for (var i = 0; i < 14; i++) {
        Thread.Sleep(150);
        // Any non-zero result, the pid once reaped or -1 on error, ends the wait; 14 polls of 150
        // ms give the child about 2.1 s.
        if (Syscall.waitpid(childPid, out status, WaitOptions.WNOHANG) != 0) {
          break;
        }
      }
      // Still running after the grace period, so it is killed and reaped with a blocking waitpid.
      if (Syscall.waitpid(childPid, out status, WaitOptions.WNOHANG) == 0) {
        Syscall.kill(childPid, Signum.SIGKILL);
        Syscall.waitpid(childPid, out status, 0);
      }
      childPid = 0;
    }

    public static void EnsureChildRunning() {
      if (childPid < 0) {
        return;
      }

      int waitStatus = 0;
      // waitpid returning 0 means alive; a reaped pid or an error falls through to a restart.
      if (childPid > 0 && Syscall.waitpid(childPid, out waitStatus, WaitOptions.WNOHANG) == 0) {
        return;
      }

      if (Platform.getNowUnixTime() - lastStartTime < 180) {
        return;
      }

      childPid = SpawnChild();
      if (childPid < 1) {
        childPid = 0;
      }

      Thread.Sleep(200);
      int exitStatus;
      if (childPid > 0 && Syscall.waitpid(childPid, out exitStatus, WaitOptions.WNOHANG) == childPid) {
        childPid = 0;
        return;
      }

      // A child that died at once leaves lastStartTime unchanged, so it does not hold back the
      // next attempt.
      if (childPid > 0) {
        lastStartTime = Platform.getNowUnixTime();
      }
    }

    private static int SpawnChild() {
      var res = fork();
      if (res != 0) {
        return res;
      }
      // In the forked child: setsid gives it its own session, and stdin, stdout and stderr are
      // pointed at /dev/null.
      Syscall.setsid();
      var devnull = Syscall.open("/dev/null", OpenFlags.O_RDWR);
      if (devnull != -1) {
        Syscall.dup2(devnull, 0);
        Syscall.dup2(devnull, 1);
        Syscall.dup2(devnull, 2);
        if (devnull > 2) {
          Syscall.close(devnull);
        }
      }

      // Closes inherited descriptors above stderr so the exec'd program keeps none of the parent's
      // files or sockets.
      for (int i = 3, max = (int)Syscall.sysconf(SysconfName._SC_OPEN_MAX); i < max; i++) {
        Syscall.close(i);
      }

      Environment.SetEnvironmentVariable("MONO_ENV_OPTIONS", "--runtime=v4.0.30319", EnvironmentVariableTarget.Process);
      var bin = "mono";

      // With the marker variable set, the program in the base directory runs instead of mono, and
      // the marker is cleared so it is not passed on.
      if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("__RENVERO_SELF_RUNNING"))) {
        bin = Path.Combine(Platform.GetBaseDirectory(), "jwss");
        Environment.SetEnvironmentVariable("__RENVERO_SELF_RUNNING", null);
      }

      res = 0;
      try {
        res = execvp(bin, new[] { "jexus: log service", "renveroLog.exe" });
        if (res != 0) {
          var errno = Stdlib.GetLastError();
          Console.WriteLine("*** Exec renveroLog.exe Error: errno:{0}", errno);
          Environment.Exit(-1);
          return -1;
        }
      } catch {
        res = -1;
      } finally {
        // Ends the forked child here on any path that reaches this block, so it never returns into
        // the caller's code.
        Stdlib.exit(res);
      }
      return res;
    }
  }
}
