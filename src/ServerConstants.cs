/*
 * Holds compile-time constants shared by the hosting code: name and version strings, a temporary
 * directory, buffer sizes, the HTTP version text, and the paths of Unix sockets and a PID file,
 * plus two byte-backed enums and a struct pairing a handle with an active flag.
 */
namespace Hosting
{
    internal class ServerConstants
    {
        /// <summary>
        /// 服务器正式名
        /// </summary>
        public const string ServerTag = "Jexus";

        /// <summary>
        /// 本说明所生效版本号
        /// </summary>
        public const string VersionText = "5.8.2.16";

        public const string TempDirectory = "/tmp/renvero-asp-temp";

        public const int SmallBufferSize = 128;
        public const int LargeBufferSize = 5120;

        public const int MediumBufferSize = 2112;
        public const string HttpVersion = "HTTP/1.1";

        /// <summary>
        /// Each member is a single bit, so any combination of them fits in one byte.
        /// </summary>
        [System.Flags]
        public enum OptionFlags : byte
        {
            None = 0,

            Option1 = 1,

            Option2 = 2,

            Option4 = 4,

            Option64 = 0x40,

            Option128 = 0x80,
        }

        public enum MessageKind : byte
        {
            Primary = 1,

            Secondary = 2,
        }

        public struct ConnectionInfo
        {
            public int Handle;

            public bool IsActive;
        }

        /// <summary>
        /// The socket and PID file paths below spell this directory out in full, so changing it
        /// alone doesn't move them.
        /// </summary>
        public const string RuntimeDirectory = "/var/run/jexus/";
        public const string MessageSocketPath = "/var/run/jexus/jwsmsg_socket";
        public const string LogSocketPath = "/var/run/jexus/jwslog_socket";
        public const string PhpServerSocketPath = "/var/run/jexus/phpsvr";
        public const string PidFilePath = "/var/run/jexus/renvero.pid";
    }
}
