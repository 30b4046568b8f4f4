using System;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using Mono.Unix.Native;

namespace Hosting
{
	internal sealed partial class InfoSocket
	{
		/// <summary>
		/// The information socket file name.
		/// </summary>
		public const string SocketPath = "/var/run/jexus/jwsmsg_socket";
		private int renveroLogServer;

		private readonly string logPath;

		public ProbeHandler Probe;
		public StringPredicate QueryHandler;
		public StringPredicate CommandHandler;
		public IntHandler ExitHandler;

		/// <summary>
		/// Initializes a new instance of the <see cref='InfoSocket'/> class.
		/// </summary>
		public InfoSocket(string opath)
		{
			// Log
			logPath = Platform.GetBaseDirectory() + "logs" + Path.DirectorySeparatorChar;
			if (!string.IsNullOrEmpty(opath))
			{
				logPath = opath;
			}

			// Guarantees a trailing separator so file names can be appended directly; an empty
			// opath falls back to the default.
			if (logPath[logPath.Length - 1] != Path.DirectorySeparatorChar)
			{
				logPath = logPath + Path.DirectorySeparatorChar;
			}

			try
			{
				doBindServer();
			}
			catch (Exception ex)
			{
				Console.WriteLine("Create information socket error:{0}{1}", Environment.NewLine, ex);
				throw;
			}

			Thread.Sleep(50);
			// One worker thread serves the socket.
			for (var i = 0; i < 1; i++)
			{
				ThreadPool.QueueUserWorkItem(doWork);
			}
		}

		/// <summary>
		/// The finalizer closes the socket and removes the socket file if Close was not called.
		/// </summary>
		~InfoSocket()
		{
			Close();
		}


		public void WriteLog(string s)
		{
			LogWriter.AppendLogLine(logPath + "renvero.log", s);
		}

		private unsafe bool doSend(byte[] b, byte[] buffer, int sz)
		{
			int result;
			fixed (byte* pb = b, pBuffer = buffer)
			{
				result = SocketNative.SendTo(renveroLogServer, pb, b.Length, SocketNative.MsgNoSignal, pBuffer, sz);
			}

			return result > 0;
		}

		/// <summary>
		/// Bind the information socket
		/// </summary>
		private void doBindServer()
		{
			// A stale socket file from an earlier run would make bind fail, so it is deleted
			// first.
			if (File.Exists(SocketPath))
			{
				try
				{
					File.Delete(SocketPath);
				}
				catch
				{
				}
			}

			var st = SocketNative.Socket(
				1,
				(int)SocketNative.SockDgram,
				0);
			// A descriptor below 3 is treated as a failure.
			if (st < 3)
			{
				throw new SocketException();
			}

			var sockName = SocketNative.CreateUnixAddress(SocketPath);
			if (SocketNative.Bind(
				st,
				sockName,
				(uint)sockName.Length) != 0)
			{
				SocketNative.Close(st);
				throw new SocketException();
			}

			SocketNative.SetReceiveTimeout(st, 2000L);
			SocketNative.SetSendTimeout(st, 2000L);
			renveroLogServer = st;

			// Only the owner may read or write the socket file.
			Syscall.chmod(SocketPath, FilePermissions.S_IFSOCK | FilePermissions.S_IRUSR | FilePermissions.S_IWUSR);
		}

		/// <summary>
		/// Cleanup this instance.
		/// </summary>
		public void Close()
		{
			// 0 means already closed, so repeated calls, including from the finalizer, do nothing.
			if (renveroLogServer == 0)
			{
				return;
			}

			SocketNative.Shutdown(renveroLogServer, 2);

			SocketNative.Close(renveroLogServer);
			renveroLogServer = 0;

			// remove it!
			if (File.Exists(SocketPath))
			{
				try
				{
					File.Delete(SocketPath);
				}
				catch
				{
					// IGNORE ERROR
				}
			}
		}

		/// <summary>
		/// Determines whether the server answers.
		/// </summary>
		/// <returns><c>true</c> if the server is online; otherwise, <c>false</c>.</returns>
		public static bool IsOnline()
		{
			var rs = "";
			if (!sendMessageAndWait("youonline", "null", true, ref rs))
			{
				return false;
			}

			if (string.IsNullOrEmpty(rs))
			{
				return false;
			}

			return rs == "YES";
		}

		/// <summary>
		/// Asks the server to exit.
		/// </summary>
		/// <returns><c>true</c>, if the server confirmed, <c>false</c> otherwise.</returns>
		public static bool RequestExit()
		{
			var rs = "";
			if (!sendMessageAndWait("exit", "null", true, ref rs))
			{
				return false;
			}

			if (string.IsNullOrEmpty(rs))
			{
				return false;
			}

			return rs == "OK";
		}

		/// <summary>
		/// Restarts the configured app.
		/// </summary>
		/// <returns><c>true</c>, if the app was restarted, <c>false</c> otherwise.</returns>
		/// <param name="key">Key.</param>
		public static bool ReapApp(string key)
		{
			var rs = "";
			// The send result is ignored; an empty reply alone signals failure.
			sendMessageAndWait("reapp", key, true, ref rs);
			if (string.IsNullOrEmpty(rs))
			{
				return false;
			}

			return rs == "OK";
		}

		/// <summary>
		/// Stops the conf app.
		/// </summary>
		/// <returns><c>true</c>, if conf app was stoped, <c>false</c> otherwise.</returns>
		/// <param name="key">Key.</param>
		public static bool StopApp(string key)
		{
			var rs = "";
			sendMessageAndWait("stopapp", key, true, ref rs);
			if (string.IsNullOrEmpty(rs))
			{
				return false;
			}

			return rs == "OK";
		}

		/// <summary>
		/// Send message to server without waiting for an answer
		/// </summary>
		/// <param name="headstr">Head string.</param>
		/// <param name="name">Name.</param>
		public static bool SendCommand(string headstr, string name)
		{
			var resultData = "";
			// The reply is not awaited, so the return value only reflects whether the send
			// succeeded.
			return sendMessageAndWait(headstr, name, false, ref resultData);
		}

		public delegate bool StringPredicate(string s);
		public delegate void IntHandler(int num);
		public delegate bool ProbeHandler();
		public delegate bool TextPredicate(string s);
	}
}
