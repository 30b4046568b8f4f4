using System;
using System.IO;
using System.Text;
using Mono.Unix.Native;

namespace Hosting
{
	internal sealed partial class InfoSocket
	{
		/// <summary>
		/// A request is the head and the name joined by a line feed; the head that carries a pid
		/// for ExitHandler gets no reply.
		/// </summary>
		private const string KillHead = "kill";

		/// <summary>
		/// Serves the channel: receives one request at a time, runs its handler and replies to
		/// the sender. The 2 s receive timeout wakes it so that it ends once Close has run.
		/// </summary>
		private unsafe void doWork(object state)
		{
			var data = new byte[4096];
			var address = new byte[SocketNative.UnixAddressSize];
			int fd;
			while ((fd = renveroLogServer) != 0)
			{
				int addressLength = address.Length;
				int size;
				fixed (byte* pd = data, pa = address)
				{
					size = SocketNative.ReceiveFrom(fd, pd, data.Length, 0, pa, ref addressLength);
				}

				if (size <= 0)
				{
					continue;
				}

				var request = Encoding.UTF8.GetString(data, 0, size);
				var split = request.IndexOf('\n');
				var head = split < 0 ? request : request.Substring(0, split);
				var name = split < 0 ? "" : request.Substring(split + 1);
				string answer;
				try
				{
					answer = Dispatch(head, name);
				}
				catch (Exception ex)
				{
					WriteLog("Information channel: " + head + " failed: " + ex);
					answer = "NO";
				}

				if (answer != null && addressLength > 2)
				{
					doSend(Encoding.UTF8.GetBytes(answer), address, addressLength);
				}
			}
		}

		/// <summary>
		/// Runs the handler of a request and returns the answer, or null when none is sent.
		/// </summary>
		private string Dispatch(string head, string name)
		{
			switch (head)
			{
				case "youonline":
					return "YES";
				case "exit":
					Probe();
					return "OK";
				case "reapp":
					return QueryHandler(name) ? "OK" : "NO";
				case "stopapp":
					return CommandHandler(name) ? "OK" : "NO";
				case KillHead:
					ExitHandler(int.Parse(name));
					return null;
			}
			return "NO";
		}

		/// <summary>
		/// Sends a request to the running server from a datagram socket of this process's own and,
		/// when wait is set, takes its answer into result.
		/// </summary>
		/// <returns>false when the server cannot be reached or does not answer in time.</returns>
		private static unsafe bool sendMessageAndWait(string head, string name, bool wait, ref string result)
		{
			var path = ServerConstants.RuntimeDirectory + "jwsmsg_" + Syscall.getpid() + "_" + Guid.NewGuid().ToString("N");
			int fd;
			try
			{
				fd = SocketNative.BindUnixDatagram(path);
			}
			catch
			{
				return false;
			}

			try
			{
				SocketNative.SetReceiveTimeout(fd, 10000L);
				var data = Encoding.UTF8.GetBytes(head + "\n" + name);
				var server = SocketNative.CreateUnixAddress(SocketPath);
				fixed (byte* pd = data, ps = server)
				{
					if (SocketNative.SendTo(fd, pd, data.Length, SocketNative.MsgNoSignal, ps, server.Length) < 0)
					{
						return false;
					}
				}

				if (!wait)
				{
					return true;
				}

				var answer = new byte[256];
				int size;
				fixed (byte* pa = answer)
				{
					size = SocketNative.RecvNative(fd, pa, (IntPtr)answer.Length, 0);
				}

				if (size <= 0)
				{
					return false;
				}

				result = Encoding.UTF8.GetString(answer, 0, size);
				return true;
			}
			finally
			{
				SocketNative.Close(fd);
				try
				{
					File.Delete(path);
				}
				catch
				{
				}
			}
		}
	}
}
