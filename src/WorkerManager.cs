using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Mono.Unix.Native;

namespace Hosting
{
	/// <summary>
	/// Httpd manager
	/// </summary>
	internal static partial class WorkerManager
	{
		/// <summary>
		/// Upper limit of worker processes
		/// </summary>
		public const int MaxWorkers = 24;

		[DllImport("libc", SetLastError = true)]
		static extern int fork();
		/// <summary>
		/// At most one retired worker is tracked at a time, so only one worker is retired per
		/// inspection until this one is gone.
		/// </summary>
		private static PendingExit ExpiredHealth;
		private static WorkerSlot[] handles;
		private static bool isExiting;
		private static List<ServerConstants.ConnectionInfo> listeners;
		private static int memoryLimitPerChild;
		private static int idleLifetime;

		/// <summary>
		/// Sends an information message to all child httpds.
		/// </summary>
		/// <param name="s">Message</param>
		public static void SendInfo(string s)
		{
			SendNotify(ServerConstants.OptionFlags.Option4, s);
		}

		/// <summary>
		/// Sends a warning message to all child httpds.
		/// </summary>
		/// <param name="s">Message</param>
		public static void SendWarning(string s)
		{
			SendNotify(ServerConstants.OptionFlags.Option2, s);
		}

		/// <summary>
		/// Send a message to all child httpds. (With message type)
		/// </summary>
		/// <param name="t">Type code</param>
		/// <param name="s">Message</param>
		private static void SendNotify(ServerConstants.OptionFlags t, string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return;
			}

			var data = Encoding.Default.GetBytes(s);
			doNotify_Broadcast(t, data);
		}

		private static string rootPath = "";

		/// <summary>
		/// Send a notification message to all workers
		/// </summary>
		/// <param name="type">Type code.</param>
		/// <param name="data">message body</param>
		private unsafe static void doNotify_Broadcast(ServerConstants.OptionFlags type, byte[] data)
		{
			// The length field holds 15 bits, so the payload is capped well below the 32767-byte
			// frame limit.
			if (data.Length > 32000)
			{
				return;
			}

			var buffer = new byte[data.Length + 4];
			var bufLength = buffer.Length;
			// Frame header: high bit set plus 15-bit total length (including the 4 header bytes)
			// in big-endian order, then a zero byte and the type. For 10 bytes of data, bufLength
			// is 14, giving 0x80 0x0E 0x00 type.
			buffer[0] = (byte)(((bufLength >> 8) & 0x7f) | 0x80);
			buffer[1] = (byte)(bufLength & 0xff);
			buffer[2] = 0;
			buffer[3] = (byte)type;
			System.Buffer.BlockCopy(data, 0, buffer, 4, data.Length);
			fixed (byte* pb = buffer)
			{
				foreach (var item in handles)
				{
					if (item.Pid > 3)
					{
						if (!doSend(item.socketFd, pb, buffer.Length))
						{
							Console.WriteLine("renvero.HttpdManager.SendNotify_Broadcast write data error, pid={0}, type:{1}, time:{2}", item.Pid, type, DateTime.Now.ToString("MM-dd HH:mm:ss"));
						}
					}
				}
			}
		}

		/// <summary>
		/// Get a child client health.
		/// </summary>
		/// <param name="fd">The worker file descriptor</param>
		/// <param name="busyWorkers">output busyWorkers.</param>
		/// <param name="totalWorkers">output totalWorkers.</param>
		/// <param name="help">output busy flag.</param>
		/// <returns>false indicate that the pipe exit now</returns>
		private unsafe static bool GetHealth(int fd, ref int busyWorkers, ref int totalWorkers, ref bool help)
		{
			// Flag value 64 asks the worker for its health report; the reply is exactly 16 bytes.
			if (!SendMessage(fd, (ServerConstants.OptionFlags)64))
			{
				return false; // network issue
			}

			var data = doPeekData(fd, 1500);
			if (data == null || data.Length != 16)
			{
				return false; // network issue
			}

			// The reply holds native-endian ints at offsets 4, 8 and 12; negative counts are
			// clamped to 0.
			fixed (byte* pb = &data[0])
			{
				busyWorkers = *(int*)(pb + 4);
				if (busyWorkers < 0)
				{
					busyWorkers = 0;
				}

				totalWorkers = *(int*)(pb + 8);
				if (totalWorkers < 0)
				{
					totalWorkers = 0;
				}

				help = *(int*)(pb + 12) == 1;
			}

			return true; // successful
		}

		/// <summary>
		/// Get a message from fd
		/// </summary>
		/// <returns>Data.</returns>
		/// <param name="fd">FileDescriptor fd</param>
		/// <param name="timeout">Timeout.</param>
		private unsafe static byte[] doPeekData(int fd, int timeout = 1500)
		{
			// The wait never drops below 500 ms.
			if (timeout < 500)
			{
				timeout = 500;
			}

			var buffer = new byte[4096];
			var messageSize = 0;
			var pos = 0;
			fixed (byte* pb = buffer)
			{
				var beginCheck = Platform.getNowUnixTimeMs();
				var readLength = 4096;
				while (Platform.getNowUnixTimeMs() - beginCheck < timeout && (pos < messageSize || messageSize == 0))
				{
					
					var result = Syscall.read(fd, pb + pos, (ulong)readLength);
					if (result == 0)
					{
						return null; // EOF
					}
					else if (result > 0)
					{
						// The length is known once the first two bytes arrive; a header without
						// the high bit, or with a length above 4096 or below 4, ends the read as
						// invalid.
						if (messageSize == 0 && result >= 2)
						{
							// DATASIZE BYTES
							if ((buffer[0] & 0x80) != 0x80)
							{
								return null; // Exception BUG?
							}

							messageSize = ((buffer[0] & 0x7f) << 8) + buffer[1];
							if (messageSize > 4096 
								|| messageSize < 4)
							{
								return null; // Exception BUG!
							}
						}

						pos += (int)result;
						// Before the length is known, the read size is the buffer space left; once
						// it is known, the read size is exactly the bytes still missing, so no
						// more than one frame is consumed.
						readLength = (messageSize == 0) ? readLength - pos : messageSize - pos;
						if (readLength > 0)
						{
							continue;
						}

						break;
					}

					var ernum = Stdlib.GetLastError();
					if (ernum == Errno.EINTR || ernum == Errno.EAGAIN
						|| ernum == Errno.EWOULDBLOCK)
					{
						Thread.Sleep(1);
						continue;
					}

					// different error
					return null;
				}
			}

			if (pos != messageSize || pos == 0)
			{
				return null;
			}

			var retData = new byte[messageSize];
			Buffer.BlockCopy(buffer, 0, retData, 0, messageSize);
			return retData;
		}

		private static readonly object sender = new object();

		private unsafe static bool doSend(int fd, byte* data, int sz)
		{
			if (fd < 1)
			{
				return false;
			}

			if (data == null || sz < 1)
			{
				return false;
			}

			// Sends are serialized so frames from different threads cannot interleave on a worker
			// socket.
			lock (sender)
			{
				while (sz > 0)
				{
					// Writes go out in chunks of at most 4096 bytes, and partial writes advance
					// the pointer; temporary errors are retried after 1 ms.
					var cutlen = sz > 4096 ? 4096 : sz;
					var result = (int)Syscall.write(fd, data, (ulong)cutlen);
					if (result <= 0)
					{
						var ernum = Stdlib.GetLastError();
						if (ernum == Errno.EINTR || ernum == Errno.EAGAIN
							|| ernum == Errno.EWOULDBLOCK)
						{
							Thread.Sleep(1);
							continue;
						}

						// different error
						return false;
					}

					sz = sz - result;
					data += result;
				}
			}

			return true;
		}

		/// <summary>
		/// Starts worker httpds.
		/// </summary>
		public static void Initialize(List<ServerConstants.ConnectionInfo> connections, string root, int num, int memoryLimit, int sec)
		{
			idleLifetime = sec;

			// in M
			var totalInMemory = (int)(Platform.getTotalInMemory() / 1024 / 1024 * 0.9);
			if (totalInMemory < 384)
			{
				// 384M is the minimum limit
				Console.WriteLine("* WARNING: Host physical memory size:{0}M", totalInMemory);
				totalInMemory = 384;
			}

			if (memoryLimit < 0)
			{
				memoryLimit = 0;
			}

			// A nonzero limit is kept between 256 MB and the usable memory; 0 means no limit.
			if (memoryLimit > 0)
			{
				if (memoryLimit > totalInMemory)
				{
					memoryLimit = totalInMemory;
				}

				if (memoryLimit < 256)
				{
					memoryLimit = 256;
				}
			}

			if (num < 1)
			{
				num = 1;
			}

			if (num > MaxWorkers)
			{
				num = MaxWorkers;
			}

			if (memoryLimit > 0)
			{
				// Each worker gets at least 128 MB. For a 1024 MB limit that allows at most 8
				// workers, and each worker's share is 1024/num.
				var singleLimt = memoryLimit / 128;
				if (singleLimt < num)
				{
					num = singleLimt;
				}
			}

			// Let the worker keep below this
			memoryLimitPerChild = memoryLimit / num;

			rootPath = root;
			listeners = connections;

			// create a new array
			handles = new WorkerSlot[num];
			for (var i = 0; i < handles.Length; i++)
			{
				handles[i] = new WorkerSlot();
				// Each slot owns a socket pair; the supervisor keeps socketFd and the worker
				// inherits peerFd.
				if (!createSocketPair(ref handles[i].socketFd, ref handles[i].peerFd))
				{
					throw new Exception("Create socket pair failure.");
				}

				var lr = fork_httpdChild(handles[i].peerFd);

				// Create work process error!
				if (lr < 3)
				{
					throw new Exception("Create work process error.");
				}

				handles[i].Pid = lr;
				handles[i].lastActiveTicks = Platform.getNowUnixTime();
				// The short pause staggers worker startup.
				Thread.Sleep(50);
			}
		}

		/// <summary>
		/// Exits all child httpds.
		/// </summary>
		public static void ExitAll()
		{
			// Set first so Maintain stops restarting workers while they are being killed.
			isExiting = true;
			if (ExpiredHealth != null)
			{
				fork_killpidSafe(ExpiredHealth.Pid);
				ExpiredHealth = null;
			}

			if (handles == null || handles.Length < 1)
			{
				return;
			}

			// 关闭每个工作进程
			var threads = new List<Thread>();
			foreach (var t in handles)
			{
				if (t.Pid > 0)
				{
					try
					{
						// Each worker is killed on its own thread, so the slow TERM-then-KILL
						// waits overlap; each join waits up to 9 s.
						var th = new Thread(fork_killpidSafe);
						th.Start(t.Pid);
						threads.Add(th);
					}
					catch (Exception ex)
					{
						Console.WriteLine("DEBUG: renvero.HttpdManager.ExitAllChild: create or start thread error.");
						Console.WriteLine(ex.ToString());
					}

					t.Pid = 0;
				}
			}

			if (threads.Count < 1)
			{
				return;
			}

			foreach (var t in threads)
			{
				if (t == null)
				{
					continue;
				}

				try
				{
					t.Join(9000);
				}
				catch
				{
				}
			}
		}

		private static void fork_killpidSafe(object pidObject)
		{
			var pid = (int)pidObject;
			if (pid < 2)
			{
				return;
			}

			// SIGTERM first, then the process is polled up to 35 times at 180 ms intervals (about
			// 6.3 s) before SIGKILL. An exited child stays a zombie that still answers kill(pid, 0)
			// until it is reaped, so each poll reaps first.
			while (Syscall.kill(pid, Signum.SIGTERM) == -1)
			{
				if (Stdlib.GetLastError() == Errno.EINTR)
				{
					Thread.Sleep(1);
					continue;
				}

				break;
			}

			var ret = 0;
			for (var i = 0; i < 35; i++)
			{
				Thread.Sleep(180);
				if (Syscall.waitpid(pid, out ret, WaitOptions.WNOHANG) == pid)
				{
					return;
				}

				if (Syscall.kill(pid, 0) != 0)
				{
					var nr = Stdlib.GetLastError();
					if (nr != Errno.EINTR)
					{
						Thread.Sleep(20);
						var ir = Syscall.waitpid(pid, out ret, WaitOptions.WNOHANG);
						if (ir != 0)
						{
							if (ir == pid)
							{
								return;
							}
							else if (ir == -1)
							{
								var error = Stdlib.GetLastError();
								if (error == Errno.EINTR)
								{
									continue;
								}
								else if (error == Errno.ECHILD)
								{
									return;
								}
							}

							// A pid that did not report its own exit and no longer belongs to this
							// program is treated as gone.
							if (!Platform.isPidOfThisProgram(pid))
							{
								return;
							}
						}
					}
				}
			}

			while (Syscall.kill(pid, Signum.SIGKILL) != 0
				&& Stdlib.GetLastError() == Errno.EINTR)
			{
				Thread.Sleep(1);
			}

			Thread.Sleep(20);
			// Reaps the killed worker without blocking.
			Syscall.waitpid(pid, out ret, WaitOptions.WNOHANG);
		}

		/// <summary>
		/// Checks for expired health.
		/// </summary>
		private static void doExpiredInspect()
		{
			if (ExpiredHealth != null)
			{
				// Exited?
				var force = Platform.getNowUnixTime() > ExpiredHealth.DeadlineTicks;
				var ret = 0;
				var result = Syscall.waitpid(
					ExpiredHealth.Pid, out ret, WaitOptions.WNOHANG);
				if (result == 0 && !force)
				{
					return;
				}
				else if (result == ExpiredHealth.Pid)
				{
					ExpiredHealth = null;
					return;
				}
				else if (result == -1)
				{
					// Not a child of mine?
					var errno = Stdlib.GetLastError();
					if (errno == Errno.ECHILD)
					{
						ExpiredHealth = null;
						return;
					}
					else if (!force)
					{
						return;
					}
				}

				// force kill
				while (Syscall.kill(ExpiredHealth.Pid, Signum.SIGKILL) != 0
					   && Stdlib.GetLastError() == Errno.EINTR)
				{
					Thread.Sleep(1);
				}

				Thread.Sleep(20);
				Syscall.waitpid(ExpiredHealth.Pid, out ret, WaitOptions.WNOHANG);
				ExpiredHealth = null;
				return;
			}

			if (handles == null || handles.Length < 1)
			{
				return;
			}

			// Search for timeout httpd
			for (var i = 0; i < handles.Length; i++)
			{
				// exited
				if (handles[i].Pid <= 0)
				{
					continue;
				}

				// Check the handle
				var noChildNow = false;
				// Retirement triggers: the worker reports it is busy, it has served more than
				// idleLifetime requests, or its load is above the per-worker memory share.
				if (handles[i].isBusy)
				{
					noChildNow = true;
				}
				else if (idleLifetime > 0
				    && handles[i].requestCount > idleLifetime)
				{
					noChildNow = true;
				}
				else if (memoryLimitPerChild > 0
					 && handles[i].load > memoryLimitPerChild)
				{
					noChildNow = true;
				}
				else
				{
					noChildNow = false;
				}

				if (noChildNow)
				{
					ExpiredHealth = new PendingExit() {
						Pid = handles[i].Pid,
						DeadlineTicks = Platform.getNowUnixTime() + 180
					};

					// Tell the old child that it will die.
					// If it cannot be told, signal it directly
					if (!SendMessage(handles[i].socketFd, ServerConstants.OptionFlags.Option128))
					{
						Syscall.kill(ExpiredHealth.Pid, Signum.SIGUSR2);
					}

					// The slot wait new httpd
					handles[i].Pid = 0;
					handles[i].requestCount = 0;
					handles[i].load = 0;
					handles[i].isBusy = false;
					handles[i].lastActiveTicks = 0;
					// Returns after the first retirement, so at most one worker is retired per
					// call.
					return;
				}
			}
		}

		/// <summary>
		/// Check works.
		/// </summary>
		public static void Maintain(out string rvMessage)
		{
			rvMessage = "";
			if (isExiting)
			{
				return;
			}

			doExpiredInspect();

			for (var i = 0; i < handles.Length; i++)
			{
				// isExiting before use
				if (isExiting)
				{
					break;
				}

				var childPid = handles[i].Pid;

				// EXITED
				if (childPid < 0)
				{
					continue;
				}

				if (childPid == 0)
				{
					if (!RestartWorker(i))
					{
						rvMessage = "A httpd exited, But Create new httpd failure.";
					}

					continue;
				}

				// running or exited?
				var child_exit_code = 0;
				var status = 0;
				// Retries waitpid only after EINTR; status 0 means running, the pid means exited,
				// -1 is an error.
				do
				{
					status = Syscall.waitpid(childPid, out child_exit_code, WaitOptions.WNOHANG);
				}
				while (status == -1 && Stdlib.GetLastError() == Errno.EINTR);

				if (status == 0)
				{
					var th_busyWorkers = 0;
					var th_totalWorkers = 0;
					var th_help = false;
					// A running worker that fails its health check is killed and replaced just as
					// an exited one is.
					if (handles[i].socketFd > 0 && handles[i].peerFd > 0
						&& GetHealth(
							handles[i].socketFd,
							ref th_busyWorkers,
							ref th_totalWorkers,
							ref th_help))
					{
						handles[i].load = th_busyWorkers;
						handles[i].requestCount = th_totalWorkers;
						handles[i].isBusy = th_help;
						continue;
					}
				}

				// Kill sure
				if (status != childPid)
				{
					fork_killpidSafe(childPid);
				}

				handles[i].Pid = 0;
				handles[i].lastActiveTicks = 0;
				handles[i].requestCount = 0;
				handles[i].load = 0;

				if (!RestartWorker(i))
				{
					rvMessage = "A httpd exited, And restart failure.";
				}
			}
		}

		private static int fork_httpdChild(int Fd)
		{
			var cpid = -1;
			fork_httpdChild(Fd, ref cpid);

			// The child can't enter below code
			if (cpid < 0)
			{
				return -1;
			}

			// Waits 300 ms, then checks the child did not exit right away, so a worker that dies
			// at startup counts as a failure.
			Thread.Sleep(300);

			// 判断是否创建成功
			while (true)
			{
				int child_exit_code;
				var result = Syscall.waitpid(cpid, out child_exit_code, WaitOptions.WNOHANG);
				if (result == 0)
				{
					// 一切正常开始交付工作，然后返回。
					return cpid;
				}
				else if (result == -1)
				{
					var errno = Stdlib.GetLastError();
					if (errno == Errno.EINTR)
					{
						Thread.Sleep(10);
						continue;
					}
				}

				break;
			}

			// 创建失败
			return -1;
		}

		/// <summary>
		/// Fork a httpd.
		/// </summary>
		/// <param name="Fd">The socket the worker reads events from</param>
		/// <param name="rPid">pid</param>
		private static void fork_httpdChild(int Fd, ref int rPid)
		{
			rPid = fork();
			if (rPid < 0)
			{
				return;
			}

			if (rPid != 0)
			{
				// parent
				return;
			}

			// child
			Syscall.setsid();

			// connect /dev/null
			var fd = Syscall.open("/dev/null", OpenFlags.O_RDWR, (FilePermissions)0);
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

			var fds = new List<int>();
			foreach (var c in listeners)
			{
				fds.Add(c.Handle);
			}

			// close FDs 3 and above (keep 0,1,2 following UNIX convention)
			for (int i = 3, max = (int)Syscall.sysconf(SysconfName._SC_OPEN_MAX); i < max; i++)
			{
				if (fds.Contains(i))
				{
					continue;
				}

				if (i == Fd)
				{
					continue;
				}

   Syscall.close(i);
			}

			SocketNative.SetReceiveTimeout(Fd, 3000L);

			SocketNative.SetSendTimeout(Fd, 3000L);

			if (!string.IsNullOrEmpty(rootPath))
			{
				var t = "";
				try
				{
					t = Environment.CurrentDirectory;
				}
				catch
				{
					// Do nothing
				}

				if (EnvironmentLoader.Load(rootPath, true))
				{
					try
					{
						Environment.CurrentDirectory = t;
					}
					catch
					{
						// Do nothing
					}
				}
			}

			try
			{
				var hl = new string[listeners.Count];
				var idx = 0;
				foreach (var h in listeners)
				{
					// Each listener is passed as "fd.active", joined with '-', for example
					// "5.1-6.0".
					var buff = string.Format("{0}.{1}", h.Handle, (h.IsActive ? "1" : "0"));
					hl[idx] = buff;
					idx++;
				}

				var hString = string.Join("-", hl);

				// try to launch daemon process now
				var exeFile = "mono";
				var v = Environment.GetEnvironmentVariable("__RENVERO_SELF_RUNNING");

				if (!string.IsNullOrEmpty(v))
				{
					exeFile = Path.Combine(Platform.GetBaseDirectory(), "jwss");
					// Cleared so the worker itself does not see the self-running marker.
					Environment.SetEnvironmentVariable("__RENVERO_SELF_RUNNING", null);
				}
				 
				Environment.SetEnvironmentVariable(
					"RENVERO_LISTENS_LIST", hString, EnvironmentVariableTarget.Process);
				Environment.SetEnvironmentVariable(
					"RENVERO_READEVENT_FD", Fd.ToString(), EnvironmentVariableTarget.Process);
				Environment.SetEnvironmentVariable(
					"RENVERO_STARTTIME_SEC", Program.startTicks.ToString(), EnvironmentVariableTarget.Process);

				var env_opts = "";

				env_opts += " --runtime=v4.0.30319";

				if (env_opts != "")
				{
					env_opts = env_opts.Trim();
				}

				if (!string.IsNullOrEmpty(env_opts))
				{
					Environment.SetEnvironmentVariable(
						"MONO_ENV_OPTIONS", env_opts, EnvironmentVariableTarget.Process);
				}

				// OK
				Syscall.execvp(
						exeFile,
						new string[] { "jexus: httpd worker", "renveroHttpd.exe" });

				// Do not goto this point, get here means failure
				Stdlib.exit(1);
			}
			catch
			{
				// Error
				Stdlib.exit(2);
			}
		}

		/// <summary>
		/// New a child httpd
		/// </summary>
		/// <returns>false if the handle->pid is zero and create new child failure.</returns>
		/// <param name="slotIndex">Slot index.</param>
		internal static bool RestartWorker(int slotIndex)
		{
			// Do not restart a slot more than once every 10 seconds
			if (Platform.getNowUnixTime() - handles[slotIndex].lastActiveTicks < 10)
			{
				handles[slotIndex].Pid = 0;
				return true;
			}

			handles[slotIndex].lastActiveTicks = Platform.getNowUnixTime();
			if (handles[slotIndex].socketFd > 0)
			{
				// Both old socket ends are closed before a new pair is made, so descriptors are
				// not leaked on restart.
				SocketNative.Shutdown(handles[slotIndex].socketFd, 2);
				SocketNative.Close(handles[slotIndex].socketFd);
				handles[slotIndex].socketFd = 0;
			}

			if (handles[slotIndex].peerFd > 0)
			{
				SocketNative.Shutdown(handles[slotIndex].peerFd, 2);
				SocketNative.Close(handles[slotIndex].peerFd);
				handles[slotIndex].peerFd = 0;
			}

			if (!createSocketPair(ref handles[slotIndex].socketFd, ref handles[slotIndex].peerFd))
			{
				return false;
			}

			var lr = fork_httpdChild(handles[slotIndex].peerFd);

			// 创建子进程成功
			if (lr > 0)
			{
				handles[slotIndex].Pid = lr;
				handles[slotIndex].isBusy = false;
				return true;
			}

			// 没创建成功下次重试
			return false;
		}

		/// <summary>
		/// Is network buggy?
		/// </summary>
		private static bool isNetworkBuggy
		{
			get
			{
				var pipe1 = 0;
				var pipe2 = 0;
				var pipe3 = 0;
				if (!Platform.getKernelInfo(ref pipe1, ref pipe2, ref pipe3))
				{
					return false;
				}

				var current = getKernelVersion(pipe1, pipe2, pipe3);
				var badBegin = getKernelVersion(2, 10, 8);
				var badEnd = getKernelVersion(3, 1, 2);

				return current < badEnd && current >= badBegin;
			}
		}

		/// <summary>
		/// Gets the version of the kernel.
		/// </summary>
		/// <value>The kernel version.</value>
		/// <param name="major">Major.</param>
		/// <param name="minor">Minor.</param>
		/// <param name="rev">Rev.</param>
		private static int getKernelVersion(int major, int minor, int rev)
		{
			// Packs the version as major<<16 | minor<<8 | rev; for example 3.1.2 is 0x030102.
			// Minor and rev must be below 256 for comparisons to hold.
			return (major << 16) + (minor << 8) + rev;
		}

		/// <summary>
		/// Creates a connected socket pair for talking to a worker.
		/// </summary>
		/// <returns>true, 创建成功</returns>
		private static bool createSocketPair(ref int Fd, ref int childFd)
		{
			if (!SocketNative.CreateSocketPair(ref Fd, ref childFd))
			{
				return false;
			}

			SocketNative.SetReceiveTimeout(Fd, 3000L);
			SocketNative.SetSendTimeout(Fd, 3000L);
			SocketNative.SetNoSigpipe(Fd, true);
			SocketNative.SetReceiveTimeout(childFd, 3000L);
			SocketNative.SetSendTimeout(childFd, 3000L);
			SocketNative.SetNoSigpipe(childFd, true);
			SocketNative.SetBlocking(Fd, false);
			return true;
		}

		private sealed class PendingExit
		{
			public int Pid;
			/// <summary>
			/// Defaults to a 60-second deadline; doExpiredInspect sets 180 seconds.
			/// </summary>
			public long DeadlineTicks = Platform.getNowUnixTime() + 60;
		}

		private sealed class WorkerSlot
		{
			public int Pid;
			public int socketFd;
			public int peerFd;
			public int load;
			public int requestCount;
			public bool isBusy;
			/// <summary>
			/// Starts at creation time, so a new slot cannot be restarted within its first 10
			/// seconds.
			/// </summary>
			public long lastActiveTicks = Platform.getNowUnixTime();
		}
	}
}
