/*
 * Builds and parses framed packets: sign bytes, a version byte, an id byte and a 4-byte big-endian
 * total length, then the payload written through wStream2. The length slot is filled in only by
 * getBytes. Parsing returns null for input shorter than the header or than the declared length.
 */
using System;
using System.IO;
using System.Net;

namespace norveRio {
	public class wPacket2 : wStream2 {
		/// <summary>
		/// Counts the bytes after the sign: version, id and the 4-byte length. With a 4-byte sign,
		/// the length sits at offsets 6 to 9.
		/// </summary>
		private const int headerSize = 6;

		public byte[] sign;
		public byte version;
		public byte id;
		public int length;

		// 패킷생성
		public wPacket2(byte[] sign, byte version, byte id) : base(new MemoryStream(2048)) {
			writeBytes(sign);
			writeByte(version); // version
			writeByte(id); // type
			writeInt(-1); // 확장 전 길이는 4바이트다

			this.sign = sign;
			this.version = version;
			this.id = id;
		}

		// 패킷해석
		private wPacket2(byte[] bytes, int index, int length) : base(bytes, index, length) { }

		public static wPacket2 createFromBytes2(byte[] sign, byte[] bytes, int index = 0, int length = -1) {
			if (length == -1) {
				length = bytes.Length - index;
			}

			if (length <= 0 || length < sign.Length + headerSize) {
				return null;
			}

			for (int i = 0; i < sign.Length; ++i) {
				if (bytes[index + i] != sign[i]) {
					// A wrong sign throws rather than returning null, so callers must catch it.
					throw new Exception("Packet sign is not correct.");
				}
			}

			int packetLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, index + sign.Length + 2));
			if (length < packetLength) {
				return null;
			}

			wPacket2 packet = new wPacket2(bytes, index, packetLength);
			packet.sign = packet.readBytes(sign.Length);
			packet.version = packet.readByte();
			packet.id = packet.readByte();
			packet.length = packet.readInt();
			return packet;
		}

		public static wPacket2 createFromStream(byte[] sign, MemoryStream stream) {
			long length = stream.Length - stream.Position;
			if (length <= 0) {
				return null;
			}

			wPacket2 packet = createFromBytes2(sign, stream.GetBuffer(), (int)stream.Position, (int)length);
			if (packet != null) {
				// Advancing by the declared length leaves the stream at the start of the next
				// packet.
				stream.Position += packet.length;
			}

			return packet;
		}

		// int length 자리에 실제 패킷 사이즈 저장
		public override byte[] getBytes() {
			byte[] bytes = base.getBytes();
			Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length)), 0, bytes, sign.Length + headerSize - 4, 4);
			return bytes;
		}

		public override long availableLength => length - stream.Position;
	}
}
