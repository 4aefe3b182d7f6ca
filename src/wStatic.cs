using System;
using System.IO;
using System.Net;
using System.Text;

namespace norveRio {
	/// <summary>
	/// Shared helpers of the library; everything logged goes through one wLogger.
	/// </summary>
	public static class wStatic {
		private static wLogger logger = new wLogger();

		public static void log(string message) {
			logger.log(message);
		}

		public static void log(Exception exception, string additionalMessage = null) {
			logger.log(exception, additionalMessage);
		}

		/// <summary>
		/// Milliseconds that wrap around; (int)(later - earlier) gives the time between two readings.
		/// </summary>
		public static uint getTimer => (uint)Environment.TickCount;

		/// <summary>
		/// True on the first call (elapsedFirst 0) and whenever interval ms have passed since the
		/// last true.
		/// </summary>
		public static bool isFirstOrElapsed(ref uint elapsedFirst, uint timer, int interval) {
			if (elapsedFirst != 0 && (int)(timer - elapsedFirst) < interval) return false;
			elapsedFirst = timer;
			return true;
		}

		/// <summary>
		/// The IPv4 address in network byte order, as IPAddress(long) takes it back.
		/// </summary>
		public static uint endPointToIpUInt(EndPoint endPoint) {
			return BitConverter.ToUInt32(((IPEndPoint)endPoint).Address.GetAddressBytes(), 0);
		}

		public static string ipToString(uint ip) {
			return new IPAddress(ip).ToString();
		}

		/// <summary>
		/// Drops the bytes before Position and moves the rest to the start, leaving Position 0.
		/// </summary>
		public static void pullMemoryStream(MemoryStream stream) {
			int position = (int)stream.Position;
			int length = (int)stream.Length - position;
			byte[] buffer = stream.GetBuffer();
			Buffer.BlockCopy(buffer, position, buffer, 0, length);
			stream.SetLength(length);
			stream.Position = 0;
		}

		public static string baseDirectory => AppDomain.CurrentDomain.BaseDirectory;

		public static IPAddress getBroadcastAddress(IPAddress address, IPAddress mask) {
			byte[] addressBytes = address.GetAddressBytes();
			byte[] maskBytes = mask.GetAddressBytes();
			for (int i = 0; i < addressBytes.Length; i++) {
				addressBytes[i] |= (byte)~maskBytes[i];
			}
			return new IPAddress(addressBytes);
		}

		public static string bytesToString(byte[] bytes) {
			StringBuilder sb = new StringBuilder(bytes.Length * 2);
			foreach (byte b in bytes) sb.Append(b.ToString("X2"));
			return sb.ToString();
		}

		public static string byteSizeToString(long length) {
			string[] units = { "B", "KB", "MB", "GB", "TB" };
			double size = length;
			int unit = 0;
			for (; size >= 1024 && unit < units.Length - 1; unit++) size /= 1024;
			return unit == 0 ? length + " B" : size.ToString("0.##") + " " + units[unit];
		}
	}
}
