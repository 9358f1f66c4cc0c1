using System.Runtime.InteropServices;

namespace BulletTime.Network.DataContracts
{
/* Sent to 2063 for every produced preview/recording frame of every active video stream on every server, max LIBCTRL_MSG_STREAMING_FRAME_NOTIFICATION-len *don't* follows the header */
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct NetStreamingFrameNotification
	{
		/// <summary>
		/// Pack = 1 makes this 32 bytes; default alignment would pad before each ulong to an 8-byte
		/// boundary, giving 40.
		/// </summary>
		public int Type; //of LibctrlStreamType enum
		public ulong StreamId; //as received in the frame notification message
		public int DeviceId;
		public ulong FrameNumber; //Frame number coalesced with preview (!) stream id as received in frame notification
		public int PayloadHeaderSize; //size in bytes of the ImageFormat following this struct if present, or 0 if no format
		public int PayloadSize; //size in bytes of the image data following the pixel format if present
	}
}
