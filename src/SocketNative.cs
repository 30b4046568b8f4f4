/*
 * Wraps libc socket, file and poll calls through P/Invoke and Mono.Unix so the rest of the host
 * can open, configure and move data over raw descriptors and over TLS handles. The static
 * constructor fills the option and flag fields with Linux numbers, swaps in other values on other
 * systems, then lets an os.def file override them, and the option helpers read those fields. The
 * plain-socket Send helpers fold transient errors into a 0 return and report hard failures as -1,
 * while Receive and the wait helpers retry transient errors themselves. File transfers go through
 * a sendfile delegate chosen at startup, or through a read-and-send copy for large offsets on
 * 32-bit processes and for TLS handles. Every partial-transfer helper advances the caller's ref
 * offsets and counts by the bytes that actually left, so callers can loop until the counts reach
 * zero.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using Mono.Unix.Native;

namespace Hosting
{
    /// <summary>
    /// The attribute skips the code-access security stack walk on each native call made through
    /// this class, including the per-call send and receive paths.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal sealed class SocketNative
    {
        /// <summary>
        /// Mirrors the C struct iovec that writev reads: a start pointer and a byte count, both
        /// pointer-sized so the layout matches the native one on 32- and 64-bit processes.
        /// </summary>
        public struct IoVector
        {
            public unsafe void* Base;
            public UIntPtr Length;
        }

        /// <summary>
        /// Mirrors struct msghdr for recvmsg and sendmsg; the field order must stay as declared
        /// because the struct is handed to native code by pointer.
        /// </summary>
        public struct MessageHeader
        {
            public unsafe void* Name;
            public uint NameLength;
            public unsafe IoVector* IoVectors;
            public UIntPtr IoVectorCount;
            public unsafe ControlMessage* Control;
            public UIntPtr ControlLength;
            public int Flags;
        }

        /// <summary>
        /// Mirrors a cmsghdr header followed by room for one int of payload.
        /// </summary>
        public struct ControlMessage
        {
            public UIntPtr Length;
            public int Level;
            public int Type;
            public int Data;
        }

        /// <summary>
        /// A 16-byte sockaddr_in image: family, port and address, then eight zero bytes that pad it
        /// to the size InetAddressSize reports.
        /// </summary>
        internal struct InetSocketAddress
        {
            /// <summary>
            /// Kept in host order, unlike port and address; the constructor sets it to AfInet.
            /// </summary>
            private readonly short family;
            private readonly ushort port;
            private readonly uint address;
            private readonly long zero;

            /// <summary>
            /// Takes address and port in host order and stores both byte-swapped. Example: port
            /// 8080 (0x1F90) is stored as 0x901F, and Port swaps it back to 8080.
            /// </summary>
            internal InetSocketAddress(uint address, ushort port)
            {
                zero = 0L;
                family = 2;
                this.address = HostToNetwork(address);
                this.port = HostToNetwork(port);
            }

            /// <summary>
            /// Swaps the stored value back, so reading Port returns the number originally passed to
            /// the constructor.
            /// </summary>
            internal ushort Port
            {
                get
                {
                    return SwapBytes(port);
                }
            }

            internal uint Address
            {
                get
                {
                    return SwapBytes(address);
                }
            }
        }

        /// <summary>
        /// Mirrors struct linger as two consecutive ints, eight bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Linger
        {
            public int OnOff;
            public int Seconds;
        }

        /// <summary>
        /// Signature shared by the Linux and BSD sendfile wrappers so the static constructor can
        /// bind one of them; each returns bytes sent, 0 on a transient error or -1, and leaves
        /// offset advanced past the bytes sent.
        /// </summary>
        private delegate int SendFileHandler(int socket, int file, ref long offset, long count);

        public const ushort AfUnix = 1;
        public const ushort AfLocal = 1;
        public const ushort AfInet = 2;
        public const ushort AfInet6 = 23;
        public const int EIntr = 4;
        public const int ENoEnt = 2;
        public const int EAgain = 11;
        public const int DefaultTcpCork = 3;
        public const int DefaultTcpNoDelay = 1;
        /// <summary>
        /// The readonly fields below get their values in the static constructor, not here, because
        /// they differ between Linux and other systems and can be overridden from os.def.
        /// </summary>
        public static readonly ushort SockStream;
        public static readonly ushort SockDgram;
        public const ushort IpProtoIp = 0;
        public const ushort IpProtoTcp = 6;
        public const ushort IpProtoUdp = 17;
        public static readonly int TcpNoDelay;
        public static readonly int TcpCork;
        public static readonly int MsgOob;
        public static readonly int MsgPeek;
        public static readonly int MsgWaitAll;
        public static readonly ushort ONonBlock;
        public static readonly int SoSndBuf;
        public static readonly int SoRcvBuf;
        public static readonly int SoReuseAddr;
        public static readonly int SoSndTimeo;
        public static readonly int SoRcvTimeo;
        public static readonly int SoLinger;
        public static readonly int SoError;
        public static readonly ushort SolSocket;
        public static readonly int MsgNoSignal;
        public static readonly int UnixAddressVariant;
        /// <summary>
        /// Used only by SetDeferAccept and GetDeferAccept, which run the call on Linux alone; it is
        /// not among the keys os.def can override.
        /// </summary>
        private const int TcpDeferAccept = 9;

        /// <summary>
        /// Bound once in the static constructor; SendFile calls it unless a 32-bit process needs
        /// the buffered copy for an offset above the int range.
        /// </summary>
        private static readonly SendFileHandler sendFile;

        /// <summary>
        /// Optional logging hook; the static constructor sets it to null.
        /// </summary>
        public static Action<string> Log;

        /// <summary>
        /// SetLastError on these imports keeps errno available to the callers, which read it
        /// through Stdlib.GetLastError or Marshal.GetLastWin32Error right after a failing call.
        /// </summary>
        [DllImport("libc", EntryPoint = "socket", SetLastError = true)]
        public static extern int Socket(int domain, int type, int protocol);

        [DllImport("libc", EntryPoint = "connect", SetLastError = true)]
        public static extern int Connect(int socket, Byte[] address, uint addressLength);

        [DllImport("libc", EntryPoint = "bind", SetLastError = true)]
        public static extern int Bind(int socket, Byte[] address, uint addressLength);

        [DllImport("libc", EntryPoint = "listen", SetLastError = true)]
        public static extern int Listen(int socket, int backlog);

        /// <summary>
        /// Two overloads bind the same accept entry point, one taking an untyped address buffer and
        /// one writing straight into an InetSocketAddress.
        /// </summary>
        [DllImport("libc", EntryPoint = "accept", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int Accept(int socket, void* address, int* addressLength);

        [DllImport("libc", EntryPoint = "accept", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int Accept(int socket, InetSocketAddress* address, int* addressLength);

        [DllImport("libc", EntryPoint = "getsockopt", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int GetSockOpt(int socket, int level, int option, void* value, int* valueLength);

        [DllImport("libc", EntryPoint = "setsockopt", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int SetSockOpt(int socket, int level, int option, void* value, int valueLength);

        [DllImport("libc", EntryPoint = "recvmsg", SetLastError = true)]
        public static unsafe extern int ReceiveMessage(int socket, MessageHeader* message, int flags);

        [DllImport("libc", EntryPoint = "sendmsg", SetLastError = true)]
        public static unsafe extern int SendMessage(int socket, MessageHeader* message, int flags);

        /// <summary>
        /// count is the number of IoVector entries, not a byte count; the return value is the
        /// number of bytes written in total across them.
        /// </summary>
        [DllImport("libc", EntryPoint = "writev", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int WriteVector(int fd, void* vectors, int count);

        [DllImport("libc", EntryPoint = "getpeername", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int GetPeerName(int socket, IntPtr address, ref int addressLength);

        [DllImport("libc", EntryPoint = "getsockname", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int GetSockName(int socket, IntPtr address, ref int addressLength);

        /// <summary>
        /// length is IntPtr so it marshals as the native size_t on both 32- and 64-bit processes;
        /// the same holds for send below.
        /// </summary>
        [DllImport("libc", EntryPoint = "recv", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int RecvNative(int socket, byte* buffer, IntPtr length, int flags);

        [DllImport("libc", EntryPoint = "send", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int SendNative(int socket, byte* buffer, IntPtr length, int flags);

        /// <summary>
        /// The Linux form takes the socket first and updates offset through the pointer itself.
        /// </summary>
        [DllImport("libc", EntryPoint = "sendfile", SetLastError = true)]
        private static extern int LinuxSendFile(int outFd, int inFd, ref long offset, IntPtr count);

        /// <summary>
        /// The BSD form takes the file first and the socket second, takes offset by value and
        /// reports the bytes it moved through sentBytes, so the caller advances the offset.
        /// </summary>
        [DllImport("libc", EntryPoint = "sendfile", SetLastError = true)]
        private static unsafe extern int BsdSendFile(int fd, int socket, long offset, IntPtr count, void* headers, long* sentBytes, int flags);

        [DllImport("libc", EntryPoint = "sendto", SetLastError = true)]
        public static unsafe extern int SendTo(int socket, byte* buffer, int length, int flags, byte* address, int addressLength);

        [DllImport("libc", EntryPoint = "recvfrom", SetLastError = true)]
        public static unsafe extern int ReceiveFrom(int socket, byte* buffer, int length, int flags, byte* address, ref int addressLength);

        [DllImport("libc", EntryPoint = "shutdown", SetLastError = true)]
        public static extern int Shutdown(int socket, int how);

        [DllImport("libc", EntryPoint = "close", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int Close(int fd);

        [DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
        public static unsafe extern int Ioctl(int fd, int request, void* argument);

        [DllImport("libc", EntryPoint = "open", SetLastError = true)]
        public static extern int Open(string path, int flags, int mode);

        [DllImport("libc", EntryPoint = "read", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern IntPtr Read(int fd, void* buffer, IntPtr count);

        [DllImport("libc", EntryPoint = "write", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern IntPtr Write(int fd, void* buffer, IntPtr count);

        /// <summary>
        /// On success the two connected descriptors are written into fds[0] and fds[1].
        /// </summary>
        [DllImport("libc", EntryPoint = "socketpair", SetLastError = true)]
        public static extern int SocketPair(int domain, int type, int protocol, [MarshalAs(UnmanagedType.LPArray)] int[] fds);

        [DllImport("libc", EntryPoint = "poll", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int Poll(Pollfd* fds, int count, int timeout);

        /// <summary>
        /// Sets Linux numbers first, then replaces part of them when Platform.IsLinux() is false,
        /// then applies os.def, so a file entry wins over both sets of defaults.
        /// </summary>
        static SocketNative()
        {
            SockStream = 1;
            SockDgram = 2;
            TcpNoDelay = 1;
            TcpCork = 3;
            MsgOob = 1;
            MsgPeek = 2;
            MsgWaitAll = 256;
            ONonBlock = 2048;
            SoSndBuf = 7;
            SoRcvBuf = 8;
            SoReuseAddr = 2;
            SoSndTimeo = 21;
            SoRcvTimeo = 20;
            SoLinger = 13;
            SoError = 4;
            SolSocket = 1;
            MsgNoSignal = 16384;
            // Linux sendfile is the default; the non-Linux branch rebinds it to the BSD wrapper.
            sendFile = SendFileOnLinux;
            Log = null;
            // Must run after SockDgram is assigned because the probe opens a datagram socket; it
            // runs before os.def is read, so an os.def SOCK_DGRAM value does not reach the probe.
            UnixAddressVariant = DetectUnixAddressVariant();
            // Only the socket-level options, MsgNoSignal, ONonBlock and the sendfile binding
            // change here; SockStream, SockDgram, TcpNoDelay, TcpCork and the MSG flags keep their
            // Linux values unless os.def sets them.
            if (!Platform.IsLinux())
            {
                MsgNoSignal = 131072;
                ONonBlock = 4;
                SolSocket = 65535;
                SoSndBuf = 4097;
                SoRcvBuf = 4098;
                SoReuseAddr = 4;
                SoSndTimeo = 4101;
                SoRcvTimeo = 4102;
                SoLinger = 128;
                SoError = 4103;
                sendFile = SendFileOnBsd;
            }
            // os.def is located by joining the base directory and the name with no separator
            // added; when the file is absent the defaults above stay in effect.
            String path = Platform.GetBaseDirectory() + "os.def";
            if (File.Exists(path))
            {
                using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (string.IsNullOrEmpty(line))
                            {
                                continue;
                            }
                            // Lines have the form KEY:VALUE. With RemoveEmptyEntries and the count
                            // check, any line that does not split into exactly two non-empty
                            // pieces is skipped. Example: "SO_SNDBUF: 7" yields key SO_SNDBUF and
                            // value " 7".
                            String[] parts = line.Split(new Char[1] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length != 2)
                            {
                                continue;
                            }
                            String key = parts[0].Trim();
                            String value = parts[1].Trim();
                            // Sides that are only whitespace become empty after Trim and are
                            // skipped too.
                            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                            {
                                continue;
                            }
                            Int32 intValue = 0;
                            UInt16 shortValue = 0;
                            // Parsing reads the untrimmed parts[1], which still works because the
                            // default TryParse styles allow surrounding whitespace. An unknown key
                            // or a value that fails to parse leaves the field as it was, and a key
                            // that appears twice takes its last parsable value. SOCK_*, SOL_SOCKET
                            // and O_NONBLOCK parse as UInt16, so negative values or values over
                            // 65535 are ignored for them.
                            switch (key)
                            {
                                case "SOCK_STREAM":
                                    if (UInt16.TryParse(parts[1], out shortValue))
                                    {
                                        SockStream = shortValue;
                                    }
                                    break;
                                case "SOCK_DGRAM":
                                    if (UInt16.TryParse(parts[1], out shortValue))
                                    {
                                        SockDgram = shortValue;
                                    }
                                    break;
                                case "SO_SNDBUF":
                                    if (Int32.TryParse(parts[1], out intValue))
                                    {
                                        SoSndBuf = intValue;
                                    }
                                    break;
                                case "SO_RCVBUF":
                                    if (Int32.TryParse(parts[1], out intValue))
                                    {
                                        SoRcvBuf = intValue;
                                    }
                                    break;
                                case "SO_SNDTIMEO":
                                    if (Int32.TryParse(parts[1], out intValue))
                                    {
                                        SoSndTimeo = intValue;
                                    }
                                    break;
                                case "SO_RCVTIMEO":
                                    if (Int32.TryParse(parts[1], out intValue))
                                    {
                                        SoRcvTimeo = intValue;
                                    }
                                    break;
                                case "SO_LINGER":
                                    if (Int32.TryParse(parts[1], out intValue))
                                    {
                                        SoLinger = intValue;
                                    }
                                    break;
                                case "SO_REUSEADDR":
                                    if (Int32.TryParse(parts[1], out intValue))
                                    {
                                        SoReuseAddr = intValue;
                                    }
                                    break;
                                case "SO_ERROR":
                                    if (Int32.TryParse(parts[1], out intValue))
                                    {
                                        SoError = intValue;
                                    }
                                    break;
                                case "SOL_SOCKET":
                                    if (UInt16.TryParse(parts[1], out shortValue))
                                    {
                                        SolSocket = shortValue;
                                    }
                                    break;
                                case "TCP_NODELAY":
                                    if (Int32.TryParse(parts[1], out intValue))
                                    {
                                        TcpNoDelay = intValue;
                                    }
                                    break;
                                case "TCP_CORK":
                                    if (Int32.TryParse(parts[1], out intValue))
                                    {
                                        TcpCork = intValue;
                                    }
                                    break;
                                case "MSG_OOB":
                                    if (Int32.TryParse(parts[1], out intValue))
                                    {
                                        MsgOob = intValue;
                                    }
                                    break;
                                case "MSG_PEEK":
                                    if (Int32.TryParse(parts[1], out intValue))
                                    {
                                        MsgPeek = intValue;
                                    }
                                    break;
                                case "MSG_WAITALL":
                                    if (Int32.TryParse(parts[1], out intValue))
                                    {
                                        MsgWaitAll = intValue;
                                    }
                                    break;
                                case "O_NONBLOCK":
                                    if (UInt16.TryParse(parts[1], out shortValue))
                                    {
                                        ONonBlock = shortValue;
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Probes which sockaddr_un layout bind accepts. It binds a datagram socket to a fresh /tmp
        /// path, for example "/tmp/" plus 32 hex digits from the Guid, with the first two bytes
        /// written as a native short of 1. A successful bind gives variant 0 and any failure gives
        /// 1, including a failed socket call, since Bind on -1 fails. The socket is closed and the
        /// path deleted before the result is used, and a failing delete is ignored.
        /// </summary>
        private static unsafe int DetectUnixAddressVariant()
        {
            String pathname = "/tmp/";
            pathname = pathname + Guid.NewGuid().ToString("N");
            byte[] pathBytes = Encoding.ASCII.GetBytes(pathname);
            int socket = Socket(AfUnix, (int)SockDgram, 0);
            // The buffer starts zero-filled, so the path copied at offset 2 is NUL-terminated.
            byte[] address = new byte[110];
            fixed (byte* ptr = address)
            {
                *(short*)ptr = 1;
            }
            Buffer.BlockCopy(pathBytes, 0, address, 2, pathBytes.Length);
            int result = Bind(socket, address, 110u);
            Close(socket);
            try
            {
                File.Delete(pathname);
            }
            catch
            {
            }
            if (result != 0)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Reverses the byte order unconditionally; the same swap converts in both directions,
        /// which is why Port and Address use SwapBytes to undo it.
        /// </summary>
        public static uint HostToNetwork(uint value)
        {
            return SwapBytes(value);
        }

        public static uint SwapBytes(uint value)
        {
            // The four terms never overlap, so the additions act as a bitwise OR. Example:
            // 0x11223344 gives 0x11 + 0x2200 + 0x330000 + 0x44000000 = 0x44332211.
            return (value >> 24) + ((value >> 8) & 0xFF00) + ((value & 0xFF00) << 8) + ((value & 0xFF) << 24);
        }

        public static ushort HostToNetwork(ushort value)
        {
            return SwapBytes(value);
        }

        public static ushort SwapBytes(ushort value)
        {
            // Example: 0x1F90 becomes 0x1F + 0x9000 = 0x901F.
            return (ushort)((value >> 8) + ((value & 0xFF) << 8));
        }

        public static unsafe int GetAvailableBytes(int socket, ref int available)
        {
            int value = 0;
            // FIONREAD: 0x541B on Linux, 0x4004667F on BSD.
            int result = Ioctl(socket, Platform.IsLinux() ? 0x541B : 1074030207, &value);
            // The ioctl result (0 on success, -1 on failure) is returned, and the pending byte
            // count goes out through available.
            available = value;
            return result;
        }

        /// <summary>
        /// Reads a sockaddr_in image: the port from bytes 2 and 3, swapped to host order, and the
        /// address from bytes 4 to 7. rawAddress keeps the stored network-order value and
        /// hostAddress holds its swapped copy. It always returns true and does no length check, so
        /// address must hold at least eight bytes. Example on a little-endian host: bytes 7F 00 00
        /// 01 read as 0x0100007F, and hostAddress becomes 0x7F000001.
        /// </summary>
        public static unsafe bool ParseInetAddress(byte[] address, ref uint rawAddress, ref uint hostAddress, ref ushort port)
        {
            fixed (byte* ptr = address)
            {
                port = *(ushort*)(ptr + 2);
                port = SwapBytes(port);
                rawAddress = *(uint*)(ptr + 4);
                hostAddress = HostToNetwork(rawAddress);
                return true;
            }
        }

        /// <summary>
        /// Matches the buffer CreateInetAddress builds and the size of InetSocketAddress.
        /// </summary>
        public static int InetAddressSize
        {
            get
            {
                return 16;
            }
        }

        /// <summary>
        /// Gives the sockaddr_un size for the layout DetectUnixAddressVariant found;
        /// CreateUnixAddress sizes its buffer from it.
        /// </summary>
        public static int UnixAddressSize
        {
            get
            {
                if (UnixAddressVariant != 0)
                {
                    return 106;
                }
                return 110;
            }
        }

        /// <summary>
        /// Builds a sockaddr_un image UnixAddressSize bytes long: two family bytes, then the ASCII
        /// path, then zeros. The path must be shorter than the space after the family bytes so that
        /// a terminating zero remains. Example for variant 0: the space is 108 bytes, so a 107-byte
        /// path fits and ends at byte 108 with byte 109 zero, while a 108-byte path throws.
        /// Encoding.ASCII turns non-ASCII characters into '?'.
        /// </summary>
        public static byte[] CreateUnixAddress(string path)
        {
            int maxLength = UnixAddressSize - 2;
            byte[] bytes = Encoding.ASCII.GetBytes(path);
            if (bytes.Length >= maxLength)
            {
                throw new Exception("socket path too long.");
            }
            byte[] address = new byte[2 + maxLength];
            // Variant 0 writes the family value 1 into byte 0, and variant 1 writes it into byte
            // 1.
            if (UnixAddressVariant == 0)
            {
                address[0] = 1;
                address[1] = 0;
            }
            else
            {
                address[0] = 0;
                address[1] = 1;
            }
            Buffer.BlockCopy(bytes, 0, address, 2, bytes.Length);
            // Forces the final byte to zero, so the path is terminated even when it reaches the
            // last allowed position.
            address[address.Length - 1] = 0;
            return address;
        }

        /// <summary>
        /// Returns a bound Unix datagram descriptor that the caller owns and must close. A path
        /// that is too long throws before any socket is opened. A descriptor below 3 is treated as
        /// a failure, and that check also catches -1. If bind fails, the socket is closed before
        /// the exception is thrown.
        /// </summary>
        public static int BindUnixDatagram(string path)
        {
            byte[] address = CreateUnixAddress(path);
            int socket = Socket(AfUnix, (int)SockDgram, 0);
            if (socket < 3)
            {
                // The parameterless SocketException takes its error code from the last
                // operating-system error, here the one left by socket.
                throw new SocketException();
            }
            if (Bind(socket, address, (uint)address.Length) != 0)
            {
                Close(socket);
                throw new Exception("Error: UnixSocketApis: Bind failure. Path: " + path);
            }
            return socket;
        }

        public static unsafe byte[] CreateInetAddress(string host, ushort port)
        {
            byte[] address = new byte[16];
            Array.Clear(address, 0, address.Length);
            fixed (byte* ptr = address)
            {
                IPAddress ipAddress;
                if (!IPAddress.TryParse(host, out ipAddress))
                {
                    return null;
                }
                fixed (byte* raw = ipAddress.GetAddressBytes())
                {
                    *(short*)ptr = 2;
                    *(ushort*)(ptr + 2) = HostToNetwork(port);
                    *(int*)(ptr + 4) = *(int*)raw;
                }
            }
            return address;
        }

        /// <summary>
        /// Returns a connected descriptor that stays non-blocking and is owned by the caller, or
        /// -1. Every failure after the socket is created closes it first. timeout is in
        /// milliseconds and goes to poll, so a negative value waits without limit.
        /// </summary>
        public static unsafe int ConnectTcp(string host, int port, int timeout)
        {
            byte[] address = CreateInetAddress(host, (ushort)port);
            if (address == null)
            {
                return -1;
            }
            int socket = 0;
            int result = 0;
            Errno errno = 0;
            if ((socket = Socket(AfInet, (int)SockStream, 0)) < 3)
            {
                return -1;
            }
            if (SetBlocking(socket, false) < 0)
            {
                Close(socket);
                return -1;
            }
            // connect is retried immediately while it fails with EINTR or EAGAIN; any other result
            // ends the loop with errno holding the last error, or 0 when connect succeeded on the
            // first call.
            while (true)
            {
                if ((result = Connect(socket, address, (uint)address.Length)) != -1)
                {
                    break;
                }
                errno = Stdlib.GetLastError();
                if (errno != Errno.EINTR && errno != Errno.EAGAIN)
                {
                    break;
                }
            }
            // EISCONN counts as success because an earlier call in the retry loop may already have
            // completed the connection.
            if (result == 0 || errno == Errno.EISCONN)
            {
                return socket;
            }
            // On a non-blocking socket, EINPROGRESS means the handshake is under way, so the code
            // waits for writability instead of failing.
            if (errno == Errno.EINPROGRESS || errno == Errno.EALREADY)
            {
                Pollfd[] fds = new Pollfd[1];
                fds[0].fd = socket;
                fds[0].events = PollEvents.POLLOUT;
                int attempts = 0;
                while (true)
                {
                    attempts++;
                    long start = Platform.getNowUnixTimeMs();
                    result = Syscall.poll(fds, timeout);
                    if (result == 0)
                    {
                        Close(socket);
                        return -1;
                    }
                    if (result > 0)
                    {
                        break;
                    }
                    // Subtracts the time spent in poll, so retries share the original budget.
                    // Example: with 5000 ms, a poll interrupted after 30 ms leaves 4970 ms for the
                    // next try.
                    timeout -= (int)(Platform.getNowUnixTimeMs() - start);
                    // A failed poll is retried only for EINTR or EAGAIN, only while more than 10
                    // ms remain and only up to three polls in all, because attempts is counted
                    // before each poll.
                    if (timeout > 10 && attempts < 3)
                    {
                        errno = Stdlib.GetLastError();
                        if (errno == Errno.EINTR || errno == Errno.EAGAIN)
                        {
                            Thread.Sleep(1);
                            fds[0].fd = socket;
                            fds[0].events = PollEvents.POLLOUT;
                            fds[0].revents = 0;
                            continue;
                        }
                    }
                    Close(socket);
                    return -1;
                }
                // Writability only means the attempt has finished; SO_ERROR then tells whether it
                // succeeded, and any nonzero code closes the socket and returns -1.
                if ((fds[0].revents & PollEvents.POLLOUT) == PollEvents.POLLOUT)
                {
                    int error = 0;
                    int errorLength = 4;
                    GetSockOpt(socket, SolSocket, SoError, &error, &errorLength);
                    if (error != 0)
                    {
                        Close(socket);
                        return -1;
                    }
                    return socket;
                }
                Close(socket);
                return -1;
            }
            Close(socket);
            return -1;
        }

        /// <summary>
        /// Creates a connected pair of Unix stream sockets; on failure it returns false and leaves
        /// both refs unchanged.
        /// </summary>
        public static bool CreateSocketPair(ref int first, ref int second)
        {
            int[] fds = new int[2];
            if (SocketPair(AfUnix, (int)SockStream, 0, fds) != 0)
            {
                return false;
            }
            first = fds[0];
            second = fds[1];
            return true;
        }

        /// <summary>
        /// The option value is passed by address, with a length of 4 bytes for an int. The
        /// setsockopt result, 0 or -1, is returned unchanged.
        /// </summary>
        public static unsafe int SetSendBufferSize(int socket, int size)
        {
            int length = Marshal.SizeOf(size);
            return SetSockOpt(socket, SolSocket, SoSndBuf, &size, length);
        }

        /// <summary>
        /// Returns the getsockopt result and writes the buffer size the kernel reports into size.
        /// </summary>
        public static unsafe int GetSendBufferSize(int socket, ref int size)
        {
            int value = 0;
            int length = Marshal.SizeOf(value);
            int result = GetSockOpt(socket, SolSocket, SoSndBuf, &value, &length);
            size = value;
            return result;
        }

        public static unsafe int SetReceiveBufferSize(int socket, int size)
        {
            int length = Marshal.SizeOf(size);
            return SetSockOpt(socket, SolSocket, SoRcvBuf, &size, length);
        }

        public static unsafe int GetReceiveBufferSize(int socket, ref int size)
        {
            int value = 0;
            int length = Marshal.SizeOf(value);
            int result = GetSockOpt(socket, SolSocket, SoRcvBuf, &value, &length);
            size = value;
            return result;
        }

        /// <summary>
        /// Converts milliseconds into a timeval for SO_SNDTIMEO. Example: 2500 gives tv_sec 2 and
        /// tv_usec 500000, and 999 gives tv_sec 0 and tv_usec 999000. A value of 0 sets a zero
        /// timeval, which means sends block without a time limit.
        /// </summary>
        public static unsafe int SetSendTimeout(int socket, long milliseconds)
        {
            Timeval timeval = default(Timeval);
            long remaining = milliseconds;
            long tv_sec = 0L;
            long tv_usec = 0L;
            if (remaining >= 1000)
            {
                tv_sec = remaining / 1000;
                remaining -= tv_sec * 1000;
            }
            tv_usec = remaining * 1000;
            timeval.tv_sec = tv_sec;
            timeval.tv_usec = tv_usec;
            return SetSockOpt(socket, SolSocket, SoSndTimeo, &timeval, Marshal.SizeOf((object)timeval));
        }

        /// <summary>
        /// Converts back to milliseconds by adding tv_usec / 1000 to tv_sec * 1000. Example: tv_sec
        /// 2 and tv_usec 500000 give 2500. If the call fails, milliseconds becomes 0 because the
        /// timeval started zeroed.
        /// </summary>
        public static unsafe int GetSendTimeout(int socket, ref long milliseconds)
        {
            Timeval timeval = default(Timeval);
            timeval.tv_sec = 0L;
            timeval.tv_usec = 0L;
            int len = Marshal.SizeOf((object)timeval);
            int result = GetSockOpt(socket, SolSocket, SoSndTimeo, &timeval, &len);
            long value = (int)(timeval.tv_usec / 1000) + timeval.tv_sec * 1000;
            milliseconds = value;
            return result;
        }

        /// <summary>
        /// The same conversion as SetSendTimeout, applied to SO_RCVTIMEO.
        /// </summary>
        public static unsafe int SetReceiveTimeout(int socket, long milliseconds)
        {
            Timeval timeval = default(Timeval);
            long seconds = 0L;
            long microseconds = 0L;
            long remaining = milliseconds;
            if (remaining >= 1000)
            {
                seconds = remaining / 1000;
                remaining -= seconds * 1000;
            }
            microseconds = remaining * 1000;
            timeval.tv_sec = seconds;
            timeval.tv_usec = microseconds;
            return SetSockOpt(socket, SolSocket, SoRcvTimeo, &timeval, Marshal.SizeOf((object)timeval));
        }

        /// <summary>
        /// The same conversion as GetSendTimeout, applied to SO_RCVTIMEO.
        /// </summary>
        public static unsafe int GetReceiveTimeout(int socket, ref long milliseconds)
        {
            Timeval timeval = default(Timeval);
            timeval.tv_sec = 0L;
            timeval.tv_usec = 0L;
            int len = Marshal.SizeOf((object)timeval);
            int result = GetSockOpt(socket, SolSocket, SoRcvTimeo, &timeval, &len);
            long value = (int)(timeval.tv_usec / 1000) + timeval.tv_sec * 1000;
            milliseconds = value;
            return result;
        }

        /// <summary>
        /// The bool is passed as an int of 1 or 0, four bytes long, as setsockopt expects for flag
        /// options.
        /// </summary>
        public static unsafe int SetReuseAddress(int socket, bool enabled)
        {
            int value = 0;
            if (enabled)
            {
                value = 1;
            }
            return SetSockOpt(socket, SolSocket, SoReuseAddr, &value, 4);
        }

        public static unsafe int GetReuseAddress(int socket, ref bool enabled)
        {
            int value = 0;
            int length = 4;
            int result = GetSockOpt(socket, SolSocket, SoReuseAddr, &value, &length);
            enabled = value != 0;
            return result;
        }

        /// <summary>
        /// Unlike the socket-level options, TCP_NODELAY is set at the IpProtoTcp level.
        /// </summary>
        public static unsafe int SetNoDelay(int socket, bool enabled)
        {
            int value = 0;
            if (enabled)
            {
                value = 1;
            }
            return SetSockOpt(socket, IpProtoTcp, TcpNoDelay, &value, 4);
        }

        /// <summary>
        /// BSD's SO_NOSIGPIPE. Linux has no such socket option: there every send passes
        /// MsgNoSignal and the process ignores SIGPIPE, so 0 is returned without a system call.
        /// </summary>
        public static unsafe int SetNoSigpipe(int socket, bool enabled)
        {
            if (Platform.IsLinux())
            {
                return 0;
            }
            int value = enabled ? 1 : 0;
            return SetSockOpt(socket, SolSocket, 0x1022, &value, 4);
        }

        /// <summary>
        /// Any nonzero value the kernel reports counts as enabled.
        /// </summary>
        public static unsafe int GetNoDelay(int socket, ref bool enabled)
        {
            int value = 0;
            int length = Marshal.SizeOf((object)value);
            int result = GetSockOpt(socket, IpProtoTcp, TcpNoDelay, &value, &length);
            enabled = value != 0;
            return result;
        }

        /// <summary>
        /// With enabled true and seconds 0, close discards unsent data and resets the connection;
        /// with enabled false, the kernel ignores seconds.
        /// </summary>
        public static unsafe int SetLinger(int socket, bool enabled, int seconds)
        {
            Linger linger = new Linger
            {
                Seconds = seconds,
                OnOff = (enabled ? 1 : 0)
            };
            int len = Marshal.SizeOf((object)linger);
            return SetSockOpt(socket, SolSocket, SoLinger, &linger, len);
        }

        /// <summary>
        /// Returns -1 without a system call on systems other than Linux, and callers here ignore
        /// that result. While the cork is on, the kernel holds back partial segments until it is
        /// removed, which SendWithFile relies on to send a header and file data together.
        /// </summary>
        public static unsafe int SetCork(int socket, bool enabled)
        {
            if (!Platform.IsLinux())
            {
                return -1;
            }
            int value = 0;
            if (enabled)
            {
                value = 1;
            }
            return SetSockOpt(socket, IpProtoTcp, TcpCork, &value, IntPtr.Size);
        }

        /// <summary>
        /// Like SetCork, it returns -1 without a system call when the system is not Linux;
        /// otherwise it reports whether the cork is on.
        /// </summary>
        public static unsafe int GetCork(int socket, ref bool enabled)
        {
            if (!Platform.IsLinux())
            {
                return -1;
            }
            int value = 0;
            int length = IntPtr.Size;
            int result = GetSockOpt(socket, IpProtoTcp, TcpCork, &value, &length);
            enabled = value != 0;
            return result;
        }

        /// <summary>
        /// Reads the descriptor's status flags and writes them back with only the ONonBlock bit
        /// changed, so other flags set on the descriptor keep their values. It returns the F_SETFL
        /// result.
        /// </summary>
        public static int SetBlocking(int socket, bool blocking)
        {
            int flags = Syscall.fcntl(socket, FcntlCommand.F_GETFL, 0L);
            if (!blocking)
            {
                return Syscall.fcntl(socket, FcntlCommand.F_SETFL, (long)(flags | ONonBlock));
            }
            return Syscall.fcntl(socket, FcntlCommand.F_SETFL, (long)(flags & ~ONonBlock));
        }

        /// <summary>
        /// Returns the raw F_GETFL flags rather than 0 on success. blocking is true when the
        /// ONonBlock bit is clear. A failed call returns -1, whose bits are all set, so blocking
        /// then comes out false.
        /// </summary>
        public static int GetBlocking(int socket, ref bool blocking)
        {
            int flags = Syscall.fcntl(socket, FcntlCommand.F_GETFL, 0L);
            blocking = (flags & ONonBlock) != ONonBlock;
            return flags;
        }

        /// <summary>
        /// Returns bytes sent, 0 on a transient error or -1, and advances offset by the bytes sent.
        /// In a 32-bit process an offset above 2147483646 goes through the buffered copy, which
        /// sends at most 32768 bytes per call; everything else goes through the platform sendfile.
        /// </summary>
        public static int SendFile(int socket, int file, ref long offset, long count)
        {
            if (IntPtr.Size < 8 && offset > 2147483646L)
            {
                return SendFileCopy(socket, file, ref offset, count);
            }
            return sendFile(socket, file, ref offset, count);
        }

        /// <summary>
        /// Sends a header and then file data with the cork on, so the two can leave in shared
        /// segments. With no header it only calls SendFile and lowers fileRemaining. If the header
        /// goes out only in part, or not at all, the cork is removed and the header result is
        /// returned so the caller can call again. Once the header is done, the file send follows in
        /// the same call, and the return is header bytes plus file bytes.
        /// </summary>
        public static int SendWithFile(int socket, byte[] header, ref int headerOffset, ref int headerCount, int file, ref long fileOffset, ref long fileRemaining)
        {
            if (header == null || headerCount < 1)
            {
                int fileSent = SendFile(socket, file, ref fileOffset, fileRemaining);
                if (fileSent > 0)
                {
                    fileRemaining -= fileSent;
                }
                return fileSent;
            }
            SetCork(socket, true);
            int sent = Send(socket, header, headerOffset, headerCount);
            if (sent > 0)
            {
                headerOffset += sent;
                headerCount -= sent;
            }
            if (sent < 1 || headerCount > 0)
            {
                SetCork(socket, false);
                return sent;
            }
            int headerSent = sent;
            // On the 32-bit large-offset path the cork is removed before the file send; otherwise
            // it is removed after sendfile, so the header and the first file bytes are flushed
            // together.
            if (IntPtr.Size < 8 && fileOffset > 2147483646L)
            {
                SetCork(socket, false);
                sent = SendFile(socket, file, ref fileOffset, fileRemaining);
            }
            else
            {
                sent = SendFile(socket, file, ref fileOffset, fileRemaining);
                SetCork(socket, false);
            }
            // A failing file send returns -1 even though the header has already gone out; that
            // progress stays recorded in headerOffset and headerCount.
            if (sent < 0)
            {
                return -1;
            }
            fileRemaining -= sent;
            return headerSent + sent;
        }

        /// <summary>
        /// Reads up to min(count, 32768) bytes at offset, sends them once and advances offset by
        /// the bytes actually sent. Example: with count 100000 and offset 40000, it reads 32768
        /// bytes; if send takes 20000, offset becomes 60000 and 20000 is returned. Bytes that were
        /// read but not sent are read again on the next call, because that call seeks back to the
        /// new offset.
        /// </summary>
        private static unsafe int SendFileCopy(int socket, int file, ref long offset, long count)
        {
            byte[] buffer = new byte[((count > 32768) ? 32768 : count)];
            fixed (byte* ptr = buffer)
            {
                if (offset > 0)
                {
                    Syscall.lseek(file, offset, SeekFlags.SEEK_SET);
                }
                long length = Syscall.read(file, ptr, (ulong)buffer.Length);
                // End of file and read errors both return -1, and so does a count of 0, since the
                // buffer is then empty and read returns 0.
                if (length < 1)
                {
                    return -1;
                }
                length = Send(socket, ptr, 0, (int)length);
                // A transient send error comes back as 0 and leaves offset unchanged.
                if (length < 0)
                {
                    return -1;
                }
                offset += length;
                return (int)length;
            }
        }

        /// <summary>
        /// The TLS form does one step per call. While header bytes remain it sends only header data
        /// and returns that count; once headerCount reaches 0 it sends one file chunk through
        /// SslWrite and lowers fileRemaining. The caller loops until both counts are exhausted.
        /// </summary>
        public static int SendWithFile(IntPtr handle, byte[] header, ref int headerOffset, ref int headerCount, int file, ref long fileOffset, ref long fileRemaining)
        {
            int result;
            if (headerCount > 0)
            {
                int sent = Send(handle, header, headerOffset, headerCount);
                if (sent > 0)
                {
                    headerOffset += sent;
                    headerCount -= sent;
                }
                return sent;
            }
            result = SendFileCopy(handle, file, ref fileOffset, fileRemaining);
            if (result < 0)
            {
                return -1;
            }
            fileRemaining -= result;
            return result;
        }

        /// <summary>
        /// TLS variant of the chunk copy, limited to 16384 bytes per call. It seeks at offset 0
        /// too, so bytes left unsent are read again; its other rules match the plain-socket copy
        /// above.
        /// </summary>
        public static unsafe int SendFileCopy(IntPtr handle, int file, ref long offset, long count)
        {
            byte[] buffer = new byte[Math.Min(16384L, count)];
            fixed (byte* ptr = buffer)
            {
                if (offset >= 0)
                {
                    Syscall.lseek(file, offset, SeekFlags.SEEK_SET);
                }
                long length = Syscall.read(file, ptr, (ulong)buffer.Length);
                if (length < 1)
                {
                    return -1;
                }
                // The SslWrite result comes back through Send; a negative value maps to -1 and
                // leaves offset unchanged.
                length = Send(handle, ptr, 0, (int)length);
                if (length < 0)
                {
                    return -1;
                }
                offset += length;
                return (int)length;
            }
        }

        /// <summary>
        /// In a 32-bit process count is clamped to 2147483646 because it is passed as an IntPtr,
        /// and new IntPtr(long) throws when the value exceeds the int range. The kernel advances
        /// offset through the ref. Errno 0, EAGAIN and EINTR give 0, and any other error gives -1.
        /// </summary>
        private static int SendFileOnLinux(int socket, int file, ref long offset, long count)
        {
            if (IntPtr.Size < 8 && count > 2147483646L)
            {
                count = 2147483646L;
            }
            int sent = LinuxSendFile(socket, file, ref offset, new IntPtr(count));
            if (sent >= 0)
            {
                return sent;
            }
            Errno error = Stdlib.GetLastError();
            switch (error)
            {
                case 0:
                case Errno.EAGAIN:
                case Errno.EINTR:
                    break;
                default:
                    return -1;
            }
            return 0;
        }

        /// <summary>
        /// In a 32-bit process count is clamped to 2147482623 before the IntPtr conversion. A call
        /// that fails but still reports bytes in sent counts as progress, so offset advances and
        /// the count is returned. Only when nothing moved is errno checked: transient errors give
        /// 0, and anything else gives -1.
        /// </summary>
        private static unsafe int SendFileOnBsd(int socket, int file, ref long offset, long count)
        {
            long sent = 0L;
            if (IntPtr.Size < 8 && count > 2147482623)
            {
                count = 2147482623L;
            }
            if (BsdSendFile(file, socket, offset, new IntPtr(count), null, &sent, 0) >= 0 || sent > 0)
            {
                offset += sent;
                return (int)sent;
            }
            Errno error = Stdlib.GetLastError();
            switch (error)
            {
                case 0:
                case Errno.EAGAIN:
                case Errno.EINTR:
                    break;
                default:
                    return -1;
            }
            return 0;
        }

        /// <summary>
        /// The TLS form sends from one buffer per call: first until firstCount reaches 0, then
        /// second. It returns that buffer's Send result, or 0 when both counts are already 0.
        /// </summary>
        public static int SendTwo(IntPtr handle, byte[] first, ref int firstOffset, ref int firstCount, byte[] second, ref int secondOffset, ref int secondCount)
        {
            if (firstCount > 0)
            {
                int sent = Send(handle, first, firstOffset, firstCount);
                if (sent > 0)
                {
                    firstOffset += sent;
                    firstCount -= sent;
                }
                return sent;
            }
            if (secondCount > 0)
            {
                int sent = Send(handle, second, secondOffset, secondCount);
                if (sent > 0)
                {
                    secondOffset += sent;
                    secondCount -= sent;
                }
                return sent;
            }
            return 0;
        }

        /// <summary>
        /// Pins both arrays for the pointer overload; a null array pins to a null pointer, which
        /// that overload treats as an empty slice.
        /// </summary>
        public static unsafe int SendTwo(int socket, byte[] first, ref int firstOffset, ref int firstCount, byte[] second, ref int secondOffset, ref int secondCount)
        {
            fixed (byte* firstPtr = first)
            {
                fixed (byte* secondPtr = second)
                {
                    return SendTwo(socket, firstPtr, ref firstOffset, ref firstCount, secondPtr, ref secondOffset, ref secondCount);
                }
            }
        }

        /// <summary>
        /// Writes up to two slices with one writev call. A slice with a null pointer or a count
        /// below 1 has its ref count set to 0 and is left out, and if both are left out the method
        /// returns -1. Transient errors (errno 0, EAGAIN, EINTR, ENOENT) return 0 with nothing
        /// advanced, and other errors return -1.
        /// </summary>
        public static unsafe int SendTwo(int socket, byte* first, ref int firstOffset, ref int firstCount, byte* second, ref int secondOffset, ref int secondCount)
        {
            int vectorCount = 2;
            if ((IntPtr)second == IntPtr.Zero || secondCount < 1)
            {
                secondCount = 0;
                vectorCount--;
            }
            if ((IntPtr)first == IntPtr.Zero || firstCount < 1)
            {
                firstCount = 0;
                vectorCount--;
            }
            if (vectorCount < 1)
            {
                return -1;
            }
            IoVector[] vectors = new IoVector[vectorCount];
            int index = 0;
            if (firstCount > 0)
            {
                vectors[index].Base = first + firstOffset;
                vectors[index].Length = (UIntPtr)(ulong)firstCount;
                index++;
            }
            if (secondCount > 0)
            {
                vectors[index].Base = second + secondOffset;
                vectors[index].Length = (UIntPtr)(ulong)secondCount;
            }
            int written = 0;
            fixed (IoVector* ptr = vectors)
            {
                written = WriteVector(socket, ptr, vectorCount);
            }
            if (written == 0)
            {
                return 0;
            }
            // Written bytes are credited to the first slice, and any overflow goes to the second.
            // Example: with firstCount 100 and secondCount 500, a write of 300 credits 100 to
            // first and 200 to second, leaving 0 and 300. A write of 60 gives fromSecond -40, so
            // first takes all 60.
            if (written > 0)
            {
                int fromFirst = firstCount;
                int fromSecond = written - fromFirst;
                if (fromSecond < 0)
                {
                    fromFirst = written;
                    fromSecond = 0;
                }
                firstOffset += fromFirst;
                firstCount -= fromFirst;
                secondOffset += fromSecond;
                secondCount -= fromSecond;
                return written;
            }
            Errno lastError = Stdlib.GetLastError();
            switch (lastError)
            {
                case Errno.EAGAIN:
                case 0:
                case Errno.EINTR:
                case Errno.ENOENT:
                    return 0;
            }
            return -1;
        }

        /// <summary>
        /// Pins the array and moves the pointer by offset, then calls the pointer overload with
        /// offset 0. offset + count must lie within buffer, because nothing here checks the bounds.
        /// </summary>
        public static unsafe int Send(int socket, byte[] buffer, int offset, int count)
        {
            fixed (byte* ptr = buffer)
            {
                return Send(socket, ptr + offset, 0, count);
            }
        }

        /// <summary>
        /// send may take fewer than count bytes; the return is what it took. The MsgNoSignal flag
        /// goes with every call, so a closed peer shows up as an error return here rather than
        /// through a signal. Errno 0, ENOENT, EAGAIN and EINTR give 0, and any other errno gives
        /// -1.
        /// </summary>
        public static unsafe int Send(int socket, byte* buffer, int offset, int count)
        {
            byte* ptr = buffer + offset;
            int sent = SendNative(socket, ptr, (IntPtr)count, MsgNoSignal);
            if (sent >= 0)
            {
                return sent;
            }
            Errno lastError = Stdlib.GetLastError();
            switch (lastError)
            {
                case 0:
                case Errno.ENOENT:
                case Errno.EAGAIN:
                case Errno.EINTR:
                    return 0;
            }
            return -1;
        }

        /// <summary>
        /// A count below 1 returns 0 before pinning, whereas the pointer overload returns -1 for
        /// the same input.
        /// </summary>
        public static unsafe int Send(IntPtr handle, byte[] buffer, int offset, int count)
        {
            if (count < 1)
            {
                return 0;
            }
            fixed (byte* ptr = buffer)
            {
                return Send(handle, ptr, offset, count);
            }
        }

        /// <summary>
        /// A null handle, a null buffer or a count below 1 gives -1; otherwise the SslWrite result
        /// is returned as is.
        /// </summary>
        public static unsafe int Send(IntPtr handle, byte* buffer, int offset, int count)
        {
            if (handle == IntPtr.Zero || (IntPtr)buffer == IntPtr.Zero || count < 1)
            {
                return -1;
            }
            return OpenSslNative.SslWrite(handle, buffer + offset, count);
        }

        /// <summary>
        /// Pins the array and lets the pointer overload apply offset.
        /// </summary>
        public static unsafe int Receive(int socket, byte[] buffer, int offset, int count, ref int error)
        {
            fixed (byte* ptr = buffer)
            {
                return Receive(socket, ptr, offset, count, ref error);
            }
        }

        /// <summary>
        /// Returns the bytes received, always more than 0 on success. A 0 from recv means the peer
        /// closed, and it maps to -1 with error left untouched. Transient errors (errno 0, ENOENT,
        /// EAGAIN, EINTR) are retried after a 1 ms sleep, and the 32nd failed call returns -1,
        /// again without setting error. Only other errors write their errno into error, so callers
        /// should reset error before the call to tell the cases apart.
        /// </summary>
        public static unsafe int Receive(int socket, byte* buffer, int offset, int count, ref int error)
        {
            buffer += offset;
            int attempts = 0;
            while (true)
            {
                int received = RecvNative(socket, buffer, (IntPtr)count, MsgNoSignal);
                if (received > 0)
                {
                    return received;
                }
                if (received == 0)
                {
                    return -1;
                }
                if (attempts > 30)
                {
                    return -1;
                }
                Errno lastError = Stdlib.GetLastError();
                switch (lastError)
                {
                    case 0:
                    case Errno.ENOENT:
                    case Errno.EAGAIN:
                    case Errno.EINTR:
                        Thread.Sleep(1);
                        attempts++;
                        continue;
                }
                error = (int)lastError;
                return -1;
            }
        }

        /// <summary>
        /// A null handle or a count below 1 gives -1; otherwise the SslRead result is returned
        /// unchanged.
        /// </summary>
        public static unsafe int Receive(IntPtr handle, byte* buffer, int offset, int count)
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            if (count < 1)
            {
                return -1;
            }
            return OpenSslNative.SslRead(handle, buffer + offset, count);
        }

        public static unsafe int Receive(IntPtr handle, byte[] buffer, int offset, int count)
        {
            fixed (byte* ptr = buffer)
            {
                return Receive(handle, ptr, offset, count);
            }
        }

        /// <summary>
        /// MsgPeek leaves the data queued for a later Receive. Errors 4 and 11, the values of EIntr
        /// and EAgain above, are retried with Thread.Sleep(0) for up to eight calls in all. The raw
        /// recv result is returned: bytes peeked, 0 when the peer has closed, or -1 after the
        /// retries run out or on any other error.
        /// </summary>
        public static unsafe int Peek(int socket, byte* buffer, int count)
        {
            int attempts = 0;
            int received;
            while (true)
            {
                attempts++;
                received = RecvNative(socket, buffer, (IntPtr)count, MsgPeek | MsgNoSignal);
                if (received >= 0)
                {
                    break;
                }
                int lastWin32Error = Marshal.GetLastWin32Error();
                if (lastWin32Error != 4 && lastWin32Error != 11)
                {
                    break;
                }
                if (attempts >= 8)
                {
                    break;
                }
                Thread.Sleep(0);
            }
            return received;
        }

        public static unsafe int Peek(int socket, byte[] buffer, int offset, int count)
        {
            // Descriptor 0 is rejected with -1 before the buffer is pinned.
            if (socket == 0)
            {
                return -1;
            }
            fixed (byte* ptr = buffer)
            {
                byte* start = ptr + offset;
                return Peek(socket, start, count);
            }
        }

        /// <summary>
        /// The same retry loop as the descriptor Peek, around SslPeek; the error check reads the
        /// thread's last system error after the SSL call.
        /// </summary>
        public static unsafe int Peek(IntPtr handle, byte* buffer, int count)
        {
            int attempts = 0;
            int received;
            while (true)
            {
                attempts++;
                received = OpenSslNative.SslPeek(handle, buffer, count);
                if (received >= 0)
                {
                    break;
                }
                int lastWin32Error = Marshal.GetLastWin32Error();
                if (lastWin32Error != 4 && lastWin32Error != 11)
                {
                    break;
                }
                if (attempts >= 8)
                {
                    break;
                }
                Thread.Sleep(0);
            }
            return received;
        }

        public static unsafe int Peek(IntPtr handle, byte[] buffer, int offset, int count)
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            fixed (byte* ptr = buffer)
            {
                byte* start = ptr + offset;
                return Peek(handle, start, count);
            }
        }

        /// <summary>
        /// Waits up to timeout milliseconds, clamped to the range 20 to 65535, for incoming data.
        /// It returns 1 when POLLIN is set, even together with POLLHUP; -1 when poll reports only
        /// other events, such as a bare hangup, or fails hard; and 0 when time runs out. After
        /// EINTR or EAGAIN it polls again with the remaining time, giving up when less than 5 ms
        /// remain. Example: a timeout of 10 becomes 20, and an interruption after 17 ms leaves 3,
        /// so it returns 0.
        /// </summary>
        public static int WaitReadable(int socket, int timeout)
        {
            if (timeout < 20)
            {
                timeout = 20;
            }
            if (timeout > 65535)
            {
                timeout = 65535;
            }
            Pollfd[] fds = new Pollfd[1];
            fds[0].fd = socket;
            fds[0].events = PollEvents.POLLIN | PollEvents.POLLHUP;
            while (true)
            {
                long start = Platform.getNowUnixTimeMs();
                int result = Syscall.poll(fds, 1u, timeout);
                if (result > 0)
                {
                    if ((fds[0].revents & PollEvents.POLLIN) == PollEvents.POLLIN)
                    {
                        return 1;
                    }
                    return -1;
                }
                if (result == 0)
                {
                    break;
                }
                Errno lastError = Stdlib.GetLastError();
                switch (lastError)
                {
                    case 0:
                    case Errno.EINTR:
                    case Errno.EAGAIN:
                        break;
                    default:
                        return -1;
                }
                int elapsed = (int)(Platform.getNowUnixTimeMs() - start);
                timeout -= elapsed;
                if (timeout < 5)
                {
                    break;
                }
                Thread.Sleep(1);
            }
            return 0;
        }

        /// <summary>
        /// The write-side twin of WaitReadable, with two differences: timeout has a lower clamp of
        /// 20 ms but no upper clamp, and the retry loop stops once 5 ms or less remain instead of
        /// less than 5. It returns 1 only when POLLOUT is set.
        /// </summary>
        public static int WaitWritable(int socket, int timeout)
        {
            if (timeout < 20)
            {
                timeout = 20;
            }
            Pollfd[] fds = new Pollfd[1];
            fds[0].fd = socket;
            fds[0].events = PollEvents.POLLOUT | PollEvents.POLLHUP;
            while (true)
            {
                long start = Platform.getNowUnixTimeMs();
                int result = Syscall.poll(fds, 1u, timeout);
                if (result > 0)
                {
                    if ((fds[0].revents & PollEvents.POLLOUT) == PollEvents.POLLOUT)
                    {
                        return 1;
                    }
                    return -1;
                }
                if (result == 0)
                {
                    break;
                }
                Errno lastError = Stdlib.GetLastError();
                switch (lastError)
                {
                    case 0:
                    case Errno.EINTR:
                    case Errno.EAGAIN:
                        break;
                    default:
                        return -1;
                }
                int elapsed = (int)(Platform.getNowUnixTimeMs() - start);
                timeout -= elapsed;
                if (timeout <= 5)
                {
                    break;
                }
                Thread.Sleep(1);
            }
            return 0;
        }

        /// <summary>
        /// Raises TCP_DEFER_ACCEPT to at least seconds on Linux and returns the value then in
        /// effect; on other systems, or when the first read fails, it returns 0. A current value
        /// that is already at least seconds is returned without a set. Otherwise the value is set
        /// and read back, and what the kernel reports is returned, which can differ from the
        /// request. Example: with current 0 and seconds 5, it sets 5 and returns the read-back
        /// value.
        /// </summary>
        public static unsafe int SetDeferAccept(int socket, int seconds)
        {
            if (!Platform.IsLinux())
            {
                return 0;
            }
            int value = 0;
            int length = 4;
            if (GetSockOpt(socket, IpProtoTcp, TcpDeferAccept, &value, &length) != 0)
            {
                return 0;
            }
            if (value >= seconds)
            {
                return value;
            }
            value = seconds;
            SetSockOpt(socket, IpProtoTcp, TcpDeferAccept, &value, 4);
            value = 0;
            GetSockOpt(socket, IpProtoTcp, TcpDeferAccept, &value, &length);
            return value;
        }

        /// <summary>
        /// Returns the current TCP_DEFER_ACCEPT value on Linux; 0 is also returned on other systems
        /// and when the read fails, so 0 does not by itself mean the option is off.
        /// </summary>
        public static unsafe int GetDeferAccept(int socket)
        {
            if (!Platform.IsLinux())
            {
                return 0;
            }
            int value = 0;
            int length = 4;
            if (GetSockOpt(socket, IpProtoTcp, TcpDeferAccept, &value, &length) != 0)
            {
                return 0;
            }
            return value;
        }
    }
}
