/*
 * Wraps one MemoryStream and moves values through it in big-endian order. Each write appends at
 * the stream's Position and each read consumes from there, so a reader must call the read methods
 * in the same order, and with the same string forms, that the writer used. A string carries a
 * two-byte or a one-byte length prefix, depending on the method.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace norveRio {
	/// <summary>
	/// Reads and writes big-endian integers and length-prefixed UTF-8 strings on a MemoryStream.
	/// A string's length prefix at its largest value (0xFFFF or 0xFF) stands for null.
	/// </summary>
	public class wStream2 : IDisposable {
		public MemoryStream stream;

		public wStream2(MemoryStream stream) {
			this.stream = stream;
		}

		// Position 0 is bytes[index].
		public wStream2(byte[] bytes, int index, int length) {
			// This stream is not writable, so the write methods throw on it; getBytes returns only
			// the given slice.
			stream = new MemoryStream(bytes, index, length, false);
		}

		public void writeBytes(byte[] bytes) {
			stream.Write(bytes, 0, bytes.Length);
		}

		public void writeByte(byte value) {
			stream.WriteByte(value);
		}

		public void writeInt(int value) {
			// Calling HostToNetworkOrder before BitConverter gives big-endian bytes on any host:
			// writeInt(1) writes 00 00 00 01.
			writeBytes(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)));
		}

		public void writeLong(long value) {
			writeBytes(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)));
		}

		public void writeStringUShortLength(string value) {
			byte[] bytes = value == null ? null : Encoding.UTF8.GetBytes(value);
			// For null, 65535 cast to short is -1, which is written as FF FF;
			// readStringUShortLength turns it back into 65535 and returns null.
			writeBytes(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(bytes?.Length ?? ushort.MaxValue))));
			if (bytes != null) writeBytes(bytes);
		}

		public void writeStringByteLength(string value) {
			byte[] bytes = value == null ? null : Encoding.UTF8.GetBytes(value);
			writeByte((byte)(bytes?.Length ?? byte.MaxValue));
			if (bytes != null) writeBytes(bytes);
		}

		public byte[] readBytes(int length) {
			byte[] bytes = new byte[length];
			// On a MemoryStream a short read means the data ran out, so a truncated field throws
			// instead of returning partial bytes.
			if (stream.Read(bytes, 0, length) != length) throw new EndOfStreamException();
			return bytes;
		}

		public byte readByte() {
			return readBytes(1)[0];
		}

		public int readInt() {
			return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(readBytes(4), 0));
		}

		public long readLong() {
			return IPAddress.NetworkToHostOrder(BitConverter.ToInt64(readBytes(8), 0));
		}

		public string readStringUShortLength() {
			ushort length = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(readBytes(2), 0));
			return length == ushort.MaxValue ? null : Encoding.UTF8.GetString(readBytes(length));
		}

		public string readStringByteLength() {
			byte length = readByte();
			return length == byte.MaxValue ? null : Encoding.UTF8.GetString(readBytes(length));
		}

		public virtual byte[] getBytes() {
			return stream.ToArray();
		}

		public virtual long availableLength => stream.Length - stream.Position;

		public void Dispose() {
			// This also disposes the wrapped stream, including one handed to the first
			// constructor.
			stream.Dispose();
		}
	}
}
