/*
 * Sends and receives one data buffer over a Unix socket together with an integer descriptor
 * carried in a single control message, through the SocketNative header wrappers. The byte-array
 * overloads pin the array and forward to the pointer versions, which build an I/O vector, a
 * control entry and a header on the stack. Both retry while the last error is zero, EINTR, EAGAIN
 * or EWOULDBLOCK: sending up to 50 times at once, receiving up to 16 times with a 1 ms sleep. Both
 * return the raw result of the last call.
 */
namespace Hosting
{
    internal static class UnixSocketNative
    {
        public static unsafe int SendMessage(int socket, int descriptor, byte[] data)
        {
            fixed (byte* pointer = data)
            {
                return SendPointerMessage(socket, descriptor, (void*)pointer, data.Length);
            }
        }

        public static unsafe int SendPointerMessage(int socket, int descriptor, void* data, int length)
        {
            // The header points at these stack locals, so it is only valid for the duration of
            // this method.
            SocketNative.IoVector vector = new SocketNative.IoVector { Base = data, Length = (System.UIntPtr)(ulong)length };
            SocketNative.ControlMessage control = new SocketNative.ControlMessage();
            // Control and header lengths both use the whole struct size, so exactly one control
            // entry holding one integer descriptor goes out.
            control.Length = (System.UIntPtr)(ulong)sizeof(SocketNative.ControlMessage);
            control.Level = SocketNative.SolSocket;
            control.Type = 1;
            control.Data = descriptor;
            SocketNative.MessageHeader header = new SocketNative.MessageHeader();
            // With no destination name the socket must already be connected.
            header.Name = null;
            header.NameLength = 0;
            header.IoVectors = &vector;
            header.IoVectorCount = (System.UIntPtr)1;
            header.Control = &control;
            header.ControlLength = (System.UIntPtr)(ulong)sizeof(SocketNative.ControlMessage);
            header.Flags = 0;
            // Stops on success, after the 50th call, or on any other error; retryable errors are
            // retried at once without waiting.
            int attempts = 0;
            int result;
            Mono.Unix.Native.Errno errno;
            while (true)
            {
                attempts++;
                result = SocketNative.SendMessage(socket, &header, SocketNative.MsgNoSignal);
                if (result >= 0 || attempts >= 50)
                {
                    break;
                }

                errno = Mono.Unix.Native.Stdlib.GetLastError();
                if (errno != 0 && errno != Mono.Unix.Native.Errno.EINTR && errno != Mono.Unix.Native.Errno.EAGAIN && errno != Mono.Unix.Native.Errno.EWOULDBLOCK)
                {
                    break;
                }
            }

            // Negative when every attempt failed or a non-retryable error ended the loop.
            return result;
        }

        public static unsafe int ReceiveMessage(int socket, ref int descriptor, byte[] data)
        {
            fixed (byte* pointer = data)
            {
                return ReceivePointerMessage(socket, ref descriptor, (void*)pointer, data.Length);
            }
        }

        public static unsafe int ReceivePointerMessage(int socket, ref int descriptor, void* data, int length)
        {
            SocketNative.IoVector vector = new SocketNative.IoVector { Base = data, Length = (System.UIntPtr)(ulong)length };
            SocketNative.MessageHeader header = new SocketNative.MessageHeader();
            header.IoVectors = &vector;
            header.IoVectorCount = (System.UIntPtr)1;
            header.Name = null;
            header.NameLength = 0;
            SocketNative.ControlMessage control = new SocketNative.ControlMessage();
            header.Control = &control;
            header.ControlLength = (System.UIntPtr)(ulong)sizeof(SocketNative.ControlMessage);
            header.Flags = 0;
            // Zeroing the control entry before the call means that if no control message arrives,
            // Level and Type stay 0 and the check below reports no descriptor.
            control.Length = (System.UIntPtr)0;
            control.Level = 0;
            control.Type = 0;
            int attempts = 0;
            int result;
            while (true)
            {
                attempts++;
                result = SocketNative.ReceiveMessage(socket, &header, SocketNative.MsgNoSignal);
                if (result >= 0 || attempts >= 16)
                {
                    break;
                }

                Mono.Unix.Native.Errno errno = Mono.Unix.Native.Stdlib.GetLastError();
                if (errno == 0 || errno == Mono.Unix.Native.Errno.EINTR || errno == Mono.Unix.Native.Errno.EAGAIN || errno == Mono.Unix.Native.Errno.EWOULDBLOCK)
                {
                    System.Threading.Thread.Sleep(1);
                    continue;
                }

                break;
            }

            // A descriptor is taken only when the call succeeded and the entry has the same level
            // and type the sender writes; otherwise descriptor is set to 0, which callers see as
            // none received.
            if (result < 0 || control.Level != SocketNative.SolSocket || control.Type != 1)
            {
                descriptor = 0;
                return result;
            }

            descriptor = control.Data;
            return result;
        }
    }
}
