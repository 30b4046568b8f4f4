// Stand-in for the HTTP worker, which is not in this repository. It takes what the supervisor hands
// it (RENVERO_READEVENT_FD, RENVERO_LISTENS_LIST, RENVERO_STARTTIME_SEC), answers the supervisor's
// frames on the event socket, and answers every HTTP request on the listeners it is handed with a
// plain-text 200 reply naming its pid, its request count, the request line and the last notice.
// It does no TLS and serves no files.
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

internal static class Program
{
    private const int Health = 64;
    private const int Retire = 128;
    private const int Warning = 2;
    private const int Information = 4;

    private static int requests;
    private static string notice = "";

    [DllImport("libc", SetLastError = true)]
    private static extern int accept(int socket, IntPtr address, IntPtr length);

    [DllImport("libc", EntryPoint = "_exit")]
    private static extern void Exit(int status);

    private static void Main()
    {
        foreach (var listener in Environment.GetEnvironmentVariable("RENVERO_LISTENS_LIST").Split('-'))
        {
            var fd = int.Parse(listener.Split('.')[0]);
            new Thread(() => Accept(fd)) { IsBackground = true }.Start();
        }
        new Thread(() =>
        {
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGUSR2) });
            Exit(0);
        }) { IsBackground = true }.Start();

        ReadEvents(int.Parse(Environment.GetEnvironmentVariable("RENVERO_READEVENT_FD")));
        Exit(0);
    }

    /// <summary>
    /// Reads the supervisor's frames until the retire frame or the end of the socket.
    /// </summary>
    private static void ReadEvents(int fd)
    {
        var header = new byte[4];
        while (ReadAll(fd, header, header.Length))
        {
            var payload = new byte[((header[0] & 0x7f) << 8) + header[1] - 4];
            if (!ReadAll(fd, payload, payload.Length))
            {
                return;
            }
            switch (header[3])
            {
                case Health:
                    var reply = new byte[16];
                    reply[0] = 0x80;
                    reply[1] = 16;
                    reply[3] = Health;
                    BitConverter.GetBytes(ResidentMegabytes()).CopyTo(reply, 4);
                    BitConverter.GetBytes(Volatile.Read(ref requests)).CopyTo(reply, 8);
                    WriteAll(fd, reply);
                    break;
                case Retire:
                    return;
                case Warning:
                    notice = "warning " + Encoding.UTF8.GetString(payload);
                    break;
                case Information:
                    notice = "information " + Encoding.UTF8.GetString(payload);
                    break;
            }
        }
    }

    private static unsafe bool ReadAll(int fd, byte[] buffer, int count)
    {
        var done = 0;
        while (done < count)
        {
            long n;
            fixed (byte* p = buffer)
            {
                n = Syscall.read(fd, p + done, (ulong)(count - done));
            }
            if (n == 0)
            {
                return false;
            }
            if (n < 0)
            {
                var errno = Stdlib.GetLastError();
                // The socket has a receive timeout: waiting simply goes on.
                if (errno == Errno.EAGAIN || errno == Errno.EINTR)
                {
                    continue;
                }
                return false;
            }
            done += (int)n;
        }
        return true;
    }

    private static unsafe void WriteAll(int fd, byte[] buffer)
    {
        var done = 0;
        while (done < buffer.Length)
        {
            long n;
            fixed (byte* p = buffer)
            {
                n = Syscall.write(fd, p + done, (ulong)(buffer.Length - done));
            }
            if (n <= 0 && Stdlib.GetLastError() != Errno.EINTR)
            {
                return;
            }
            done += (int)Math.Max(n, 0);
        }
    }

    private static int ResidentMegabytes()
    {
        foreach (var line in System.IO.File.ReadAllLines("/proc/self/status"))
        {
            if (line.StartsWith("VmRSS:"))
            {
                return int.Parse(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
            }
        }
        return 0;
    }

    private static void Accept(int listener)
    {
        while (true)
        {
            var client = accept(listener, IntPtr.Zero, IntPtr.Zero);
            if (client >= 0)
            {
                ThreadPool.QueueUserWorkItem(_ => Answer(client));
            }
        }
    }

    /// <summary>
    /// Reads one request head and answers it, then closes the connection.
    /// </summary>
    private static unsafe void Answer(int client)
    {
        var head = new StringBuilder();
        var buffer = new byte[4096];
        while (head.Length < 65536 && head.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal) < 0)
        {
            long n;
            fixed (byte* p = buffer)
            {
                n = Syscall.read(client, p, (ulong)buffer.Length);
            }
            if (n <= 0)
            {
                break;
            }
            head.Append(Encoding.ASCII.GetString(buffer, 0, (int)n));
        }
        if (head.Length > 0)
        {
            var count = Interlocked.Increment(ref requests);
            var text = head.ToString();
            var body = string.Format("pid={0} requests={1} request={2} notice={3}\n",
                Syscall.getpid(), count, text.Split('\r', '\n')[0], notice);
            WriteAll(client, Encoding.ASCII.GetBytes(string.Format(
                "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n{1}",
                body.Length, body)));
        }
        Syscall.close(client);
    }
}
