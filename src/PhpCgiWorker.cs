/*
 * Runs php-cgi as a FastCGI backend on a Unix stream socket and keeps it alive. The constructor
 * binds and listens on the socket, then forks php-cgi with that listening socket as its stdin,
 * where a FastCGI application expects it. EnsureWorker, called from outside, first lets
 * RecycleWorker swap in a fresh process once the current one is old enough, then restarts the
 * worker if it has exited. Shutdown kills the worker, closes the socket and removes the socket
 * file, and also runs on domain unload.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using Mono.Unix.Native;

// ReSharper disable All

namespace Hosting {
  internal sealed class PhpCgiWorker
  {
    [DllImport("libc", SetLastError = true)]
    private static extern int fork();

    /// <summary>
    /// Listening descriptor, shared by the current worker and any replacement started on it.
    /// </summary>
    private int _dragonSock;
    /// <summary>
    /// Pid of the current worker; -1 after a failed restart, which makes EnsureWorker return early
    /// from then on.
    /// </summary>
    private int _dragonPid;
    private bool _disposed;

    private readonly string _phpPath = "";
    private readonly string _workDir = "";
    /// <summary>
    /// Passed to php-cgi as PHP_FCGI_CHILDREN; Shutdown sets it to 0, which also stops
    /// EnsureWorker.
    /// </summary>
    private int _children = 1;

    private long _startTime = Platform.getNowUnixTime();

    public PhpCgiWorker(string path, int children, string cwd)
    {
      _phpPath = path;
      _workDir = cwd;
      // When the given path does not exist, php-cgi and then php5-cgi are searched for, and the
      // constructor throws if neither is found.
      if (!File.Exists(path)) {
        var phpInPath = Platform.FindProgram("php-cgi");
        if (string.IsNullOrEmpty(phpInPath)) {
          phpInPath = Platform.FindProgram("php5-cgi");
        }
        if (string.IsNullOrEmpty(phpInPath)) {
          throw new FileNotFoundException("The program is installed?", path);
        }
        _phpPath = phpInPath;
      }

      CreateSocket();
      if (_dragonSock < 3) {
        throw new Exception();
      }

      SocketNative.Listen(_dragonSock, 8192);
      _children = children;

      // On failure, Shutdown closes the bound socket and removes its file before the exception
      // leaves the constructor.
      var res = StartWorker(_dragonSock, "", _workDir, children);
      if (res > 0) {
        _dragonPid = res;
      } else {
        this.Shutdown();
        throw new Exception("Create cgi wroker error.");
      }

      AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
    }

    private void OnDomainUnload(object sender, EventArgs e) {
      this.Shutdown();
    }

    ~PhpCgiWorker() {
      _disposed = true;
      this.Shutdown();
    }

    public void Shutdown() {
      if (_disposed) {
        return;
      }

      // Set first so that later calls, from unload or from code, return at once.
      _disposed = true;
      _children = 0;
      if (_dragonPid > 1) {
        KillProcess(_dragonPid);
        _dragonPid = 0;
      }

      if (_dragonSock > 0) {
        SocketNative.Shutdown(_dragonSock, 2);
        SocketNative.Close(_dragonSock);
      }

      _dragonSock = 0;

      if (File.Exists("/var/run/jexus/phpsvr")) {
        try {
          File.Delete("/var/run/jexus/phpsvr");
        } catch { }
      }
    }

    private void RecycleWorker() {
      // Until 104400 have passed since _startTime, the worker is left alone.
      if (Platform.getNowUnixTime() - _startTime < 104400L) {
        return;
      }

      // The replacement accepts on the same listening socket while the old worker still runs, so
      // requests keep being served during the swap.
      var pid = this.StartWorker(_dragonSock, "", _workDir, _children);
      if (pid < 5) {
        return;
      }

      Thread.Sleep(800);
      // Signal 0 only probes the pid; if that fails other than by interruption, the replacement is
      // stopped and the old worker and _startTime are kept, so a later call tries again.
      if (Syscall.kill(pid, 0) != 0 && Stdlib.GetLastError() != Errno.EINTR) {
        Syscall.kill(pid, Signum.SIGTERM);
        Thread.Sleep(500);
        if (Syscall.kill(pid, 0) == 0) {
          Syscall.kill(pid, Signum.SIGKILL);
        }

        return;
      }

      KillProcess(_dragonPid);
      _dragonPid = pid;
      _startTime = Platform.getNowUnixTime();
    }

    private static void KillProcess(int pid) {
      // Refusing small pids keeps -1 (every process the caller may signal), 0 (the process group)
      // and low system pids from being killed.
      if (pid < 4) {
        return;
      }
      while (Syscall.kill(pid, Signum.SIGKILL) == -1 && Stdlib.GetLastError() == Errno.EINTR) {
        Thread.Sleep(1);
      }
    }

    public void EnsureWorker() {
      // Returns after Shutdown, with no children configured, or once a restart has failed.
      if (_disposed || _children < 1 || _dragonPid < 0) {
        return;
      }

      this.RecycleWorker();

      int pid = _dragonPid;

      if (pid != 0) {
        var status = 0;
        var s = 0;
        var count = 0;
        var gone = false;
        // waitpid returning 0 means alive, so nothing happens; a positive value means exited and
        // reaped, ending the loop; -1 with EINTR is retried up to 10 times, 20 ms apart.
        while ((s = Syscall.waitpid(pid, out status, WaitOptions.WNOHANG)) <= 0 && count < 10) {
          if (s == 0) {
            return;
          }

          var err = Stdlib.GetLastError();
          if (err == Errno.EINTR) {
            Thread.Sleep(20);
          } else if (err == Errno.ECHILD) {
            // ECHILD means the pid is no longer this process's child, so it is restarted without a
            // kill.
            gone = true;
            break;
          } else {
            break;
          }

          count++;
        }

        if (!gone) {
          if (s == 0) {
            return;
          }

          // Any other error, or ten interrupted waits, leaves the state unknown, so the old pid is
          // killed before a new worker starts.
          if (s <= 0) {
            KillProcess(pid);
          }
        }
      }

      pid = -1;
      pid = this.StartWorker(_dragonSock, "", _workDir, _children);
      if (pid > 0) {
        _dragonPid = pid;
        _startTime = Platform.getNowUnixTime();
      } else {
        _dragonPid = -1;
      }
    }

    private int StartWorker(int serverSocket, string cmd, string cwd, int children) {
      if (children < 1) {
        return 0;
      }

      int pid;
      ForkWorker(_phpPath, serverSocket, cmd, cwd, children, out pid);
      if (pid < 2) {
        return -1;
      }

      // waitpid returning 0, or being interrupted, counts as still running after 300 ms; a reaped
      // exit or other error returns -1.
      Thread.Sleep(300);
      int status;
      var w = Syscall.waitpid(pid, out status, WaitOptions.WNOHANG);
      if (w == 0 && pid > 1) {
        return pid;
      }

      if (w == -1 && Stdlib.GetLastError() == Errno.EINTR && pid > 0) {
        return pid;
      }

      return -1;
    }

    private static void ForkWorker(string php, int pipefd, string cmd, string cwd, int children, out int pid) {
      int rpid;
      pid = rpid = fork();
      if (rpid != 0) {
        return;
      }

      // In the forked child: a new session, the working directory, then the listening socket is
      // moved onto descriptor 0 and its original descriptor closed.
      Syscall.setsid();
      if (!string.IsNullOrEmpty(cwd)) {
        Syscall.chdir(cwd);
      }

      Syscall.close(0);
      if (pipefd != 0) {
        Syscall.dup2(pipefd, 0);
      }

      if (pipefd != 0) {
        Syscall.close(pipefd);
      }

      // stdout and stderr go to /dev/null, and the loop below closes every other inherited
      // descriptor from 3 up.
      var fd = Syscall.open("/dev/null", OpenFlags.O_RDWR);
      if (fd != -1) {
        Syscall.dup2(fd, 1);
        Syscall.dup2(fd, 2);
        if (fd > 2) {
          Syscall.close(fd);
        }
      }

      for (int i = 3, max = (int)Syscall.sysconf(SysconfName._SC_OPEN_MAX); i < max; i++) {
        if (i == pipefd) {
          continue;
        }
        Syscall.close(i);
      }

      if (!string.IsNullOrEmpty(cwd)) {
        EnvironmentLoader.Load(cwd, true);
      }

      var envs = Environment.GetEnvironmentVariables();
      foreach (string name in envs.Keys) {
        switch (name) {
        case "HOME":
          Environment.SetEnvironmentVariable("HOME", null);
          break;
        case "SUDO_USER":
          Environment.SetEnvironmentVariable("SUDO_USER", null);
          break;
        case "SUDO_COMMAND":
          Environment.SetEnvironmentVariable("SUDO_COMMAND", null);
          break;
        case "PWD":
          Environment.SetEnvironmentVariable("PWD", null);
          break;
        case "MAIL":
          Environment.SetEnvironmentVariable("MAIL", null);
          break;
        }
      }

      // php-cgi reads these to set how many child processes it runs and how many requests each
      // serves before being replaced.
      Environment.SetEnvironmentVariable("PHP_FCGI_CHILDREN", children.ToString());
      Environment.SetEnvironmentVariable("PHP_FCGI_MAX_REQUESTS", 50000.ToString());
      // execvp returns only on failure, and exit then ends the child with its result.
      var res = Syscall.execvp(php, new[] { "jexus: php worker process" });
      Stdlib.exit(res);
    }

    private void CreateSocket() {
      // A leftover socket file would make bind fail, so it is removed first.
      if (File.Exists("/var/run/jexus/phpsvr")) {
        try {
          File.Delete("/var/run/jexus/phpsvr");
        } catch { }
      }
      var fd = SocketNative.Socket((int)System.Net.Sockets.AddressFamily.Unix, (int)SocketNative.SockStream, 0);
      if (fd < 3) {
        throw new System.Net.Sockets.SocketException();
      }

      unsafe {
        var ptr = 1;
        SocketNative.SetSockOpt(fd, (int)SocketNative.SolSocket, SocketNative.SoReuseAddr, &ptr, 4);

        var address = SocketNative.CreateUnixAddress(ServerConstants.PhpServerSocketPath);
        if (SocketNative.Bind(fd, address, (uint)address.Length) != 0) {
          SocketNative.Close(fd);
          throw new System.Net.Sockets.SocketException();
        }
      }

      _dragonSock = fd;
      // The workers reach php-cgi as the configured user, so the socket is theirs and no one else's.
      var user = string.IsNullOrEmpty(_workDir) ? null : Syscall.getpwnam(_workDir);
      if (user != null) {
        Syscall.chown("/var/run/jexus/phpsvr", (int)user.pw_uid, (int)user.pw_gid);
      }
      // Owner and group get read, write and execute; others get no access.
      Syscall.chmod("/var/run/jexus/phpsvr", FilePermissions.S_IFSOCK | FilePermissions.S_IRWXU | FilePermissions.S_IRWXG);
    }
  }
}
