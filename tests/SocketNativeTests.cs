/*
 * Checks the native socket helpers with a connected socket pair: a file is sent without a header,
 * then the test checks that the offset and remaining counts were updated and that the peer has the
 * bytes waiting unread.
 */
using System.IO;
using Mono.Unix.Native;
using Xunit;

namespace Hosting.Tests
{
    public class SocketNativeTests
    {
        [Fact]
        public void FileSentWithoutHeaderLeavesRemainingAndWaitsToBeRead()
        {
            int first = 0, second = 0;
            Assert.True(SocketNative.CreateSocketPair(ref first, ref second));
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "hello world");
            var file = Syscall.open(path, OpenFlags.O_RDONLY);
            try
            {
                int headerOffset = 0, headerCount = 0, available = 0;
                // 11 is the length of "hello world", so the whole file is asked for.
                long offset = 0, remaining = 11;
                Assert.Equal(11, SocketNative.SendWithFile(first, null, ref headerOffset, ref headerCount, file, ref offset, ref remaining));
                Assert.Equal(11, offset);
                Assert.Equal(0, remaining);
                // A return of 0 is success, and all 11 bytes are still waiting because nothing has
                // read the second socket.
                Assert.Equal(0, SocketNative.GetAvailableBytes(second, ref available));
                Assert.Equal(11, available);
            }
            finally
            {
                // Runs even when an assertion fails, so both sockets, the file descriptor and the
                // temp file are always released.
                Syscall.close(file);
                SocketNative.Close(first);
                SocketNative.Close(second);
                File.Delete(path);
            }
        }
    }
}
