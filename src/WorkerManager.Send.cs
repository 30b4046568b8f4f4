namespace Hosting
{
	internal static partial class WorkerManager
	{
		/// <summary>
		/// Sends a worker one frame with no payload: the 4-byte header of the given type.
		/// </summary>
		/// <returns>false if the frame could not be sent.</returns>
		private unsafe static bool SendMessage(int fd, ServerConstants.OptionFlags type)
		{
			var buffer = new byte[4];
			buffer[0] = (byte)(((buffer.Length >> 8) & 0x7f) | 0x80);
			buffer[1] = (byte)(buffer.Length & 0xff);
			buffer[2] = 0;
			buffer[3] = (byte)type;
			fixed (byte* pb = buffer)
			{
				return doSend(fd, pb, buffer.Length);
			}
		}
	}
}
