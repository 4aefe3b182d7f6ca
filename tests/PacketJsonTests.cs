/*
 * Round-trips wPacket2 through bytes and through a stream, including short input and input with
 * the wrong sign. It then checks wJson serialization to and from strings, bytes and files, where
 * broken or missing input gives null or false instead of an exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using norveRio;
using Xunit;

public class PacketJsonTests {
	static readonly byte[] sign = Encoding.ASCII.GetBytes("SIGN");

	static byte[] find(string hash) {
		using (var packet = new wPacket2(sign, 3, 1)) {
			packet.writeStringUShortLength("/a.txt");
			// 1L << 40 is beyond the int range, so it checks that all eight bytes of the long
			// survive.
			packet.writeLong(1L << 40);
			packet.writeStringByteLength(hash);
			packet.writeInt(-2);
			return packet.getBytes();
		}
	}

	static void assertFind(wPacket2 packet, string hash) {
		Assert.Equal(sign, packet.sign);
		Assert.Equal(3, packet.version);
		Assert.Equal(1, packet.id);
		Assert.Equal("/a.txt", packet.readStringUShortLength());
		Assert.Equal(1L << 40, packet.readLong());
		Assert.Equal(hash, packet.readStringByteLength());
		Assert.Equal(-2, packet.readInt());
		// Zero bytes left means the reader consumed exactly what find wrote.
		Assert.Equal(0, packet.availableLength);
	}

	[Fact]
	public void packetReadsBackFromBytesAndStream() {
		byte[] bytes = find("ABC");
		// The four bytes from offset 6 hold the packet's total length, big-endian. The packet is
		// under 256 bytes, so only the last of them is set.
		Assert.Equal(new byte[] { 0, 0, 0, (byte)bytes.Length }, new ArraySegment<byte>(bytes, 6, 4));
		wPacket2 packet = wPacket2.createFromBytes2(sign, bytes);
		Assert.Equal(bytes.Length, packet.length);
		assertFind(packet, "ABC");

		var stream = new MemoryStream();
		stream.Write(find(null), 0, find(null).Length);
		// The stream holds one whole packet, then a second packet without its final byte.
		stream.Write(bytes, 0, bytes.Length - 1);
		stream.Position = 0;
		assertFind(wPacket2.createFromStream(sign, stream), null);
		// The second packet is one byte short: null, and the stream stays where it was.
		Assert.Null(wPacket2.createFromStream(sign, stream));
		Assert.Equal(find(null).Length, stream.Position);
	}

	[Fact]
	public void packetShortBufferGivesNullAndWrongSignThrows() {
		// Nine bytes are not a whole packet, so the result is null rather than an error.
		Assert.Null(wPacket2.createFromBytes2(sign, find("A"), 0, 9));
		// A packet read with a different sign throws a plain Exception.
		Assert.Throws<Exception>(() => wPacket2.createFromBytes2(Encoding.ASCII.GetBytes("SIGX"), find("A")));
	}

	[DataContract]
	public class Data {
		[DataMember] public string name;
		[DataMember] public int[] values;
	}

	[Fact]
	public void jsonThroughStringsBytesAndFiles() {
		var data = new Data { name = "n", values = new[] { 1, 2 } };
		string json = wJson.serializeJsonToString(data);
		// Members come out in declared order, with no spaces.
		Assert.Equal("{\"name\":\"n\",\"values\":[1,2]}", json);
		Assert.Equal(new[] { 1, 2 }, wJson.deserializeJsonFromBytes<Data>(Encoding.UTF8.GetBytes(json)).values);
		string file = Path.GetTempFileName();
		Assert.True(wJson.serializeJsonToFile(data, file));
		Assert.Equal("n", wJson.deserializeJsonFromFile<Data>(file).name);
		// A file from elsewhere: UTF-8 with no byte order mark.
		File.WriteAllText(file, "{\"name\":\"caf\u00e9\"}", new UTF8Encoding(false));
		Assert.Equal("caf\u00e9", wJson.deserializeJsonFromFile<Data>(file).name);
	}

	[Fact]
	public void jsonNullOrBrokenInput() {
		// Truncated JSON gives null instead of throwing.
		Assert.Null(wJson.deserializeJsonFromString<Data>("{\"name\":"));
		Assert.Null(wJson.deserializeJsonFromBytes<Data>(null));
		Assert.Null(wJson.deserializeJsonFromFile<Data>("/nonexistent/file.json"));
		Assert.Null(wJson.serializeJsonToString<Data>(null));
		Assert.False(wJson.serializeJsonToFile<Data>(null, Path.GetTempFileName()));
		Assert.False(wJson.serializeJsonToFile(new Data(), "/nonexistent/file.json"));
	}
}
