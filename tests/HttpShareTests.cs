/*
 * Starts a wHttpShare3 on a fresh temp folder and questions it the way a peer would. A peer sends
 * UDP Find packets and gets Found packets back, then fetches the file itself over HTTP GET. A
 * request that points outside the root, names a missing file or gives a wrong length or hash is
 * expected to get no UDP answer and an HTTP error status. httpRequestFile is then checked both
 * when a share answers and when it falls back to a remote server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using norveRio;
using Xunit;

public class HttpShareTests {
	static readonly byte[] sign = Encoding.ASCII.GetBytes("SHR3");
	static readonly byte[] content = Encoding.UTF8.GetBytes("shared content");
	/// <summary>
	/// The hash is upper-case hex. Find sends it in lower case and the HTTP query in upper case,
	/// and both are expected to match.
	/// </summary>
	static readonly string contentHash = wStatic.bytesToString(SHA1.Create().ComputeHash(content));

	// A share of a fresh folder holding a.txt (inner/ holds the root, secret.txt lies beside it).
	static int startShare(out string root) {
		string dir = Path.Combine(Path.GetTempPath(), "share" + Guid.NewGuid().ToString("N"));
		root = Path.Combine(dir, "inner");
		Directory.CreateDirectory(root);
		File.WriteAllBytes(Path.Combine(root, "a.txt"), content);
		// secret.txt lies outside the root, as the target of the ..%2F paths below.
		File.WriteAllText(Path.Combine(dir, "secret.txt"), "secret");
		int port = RawHttp.freePort();
		new wHttpShare3(sign, port, root);
		// The share starts its listeners on another thread, so the test retries a connection until
		// the port accepts one.
		Assert.True(Wait.until(() => {
			try { new RawHttp(port).Dispose(); return true; } catch (SocketException) { return false; }
		}));
		return port;
	}

	static string get(int port, string pathAndQuery) {
		using (var http = new RawHttp(port)) {
			http.send("GET " + pathAndQuery + " HTTP/1.1\r\nHost: h\r\n\r\n");
			// Only the status line is kept, with the body appended after it, giving for example
			// "HTTP/1.1 200 OK shared content".
			return http.readResponse(out byte[] body).Split('\r')[0] + " " + Encoding.UTF8.GetString(body);
		}
	}

	static byte[] find(int port, string path, long length, string hash) {
		using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
			// Version 3 with id 1 makes a Find. Its body is the path, the length and the hash, in
			// that order.
			using (var packet = new wPacket2(sign, 3, 1)) {
				packet.writeStringUShortLength(path);
				packet.writeLong(length);
				packet.writeStringByteLength(hash);
				byte[] bytes = packet.getBytes();
				udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
			}
			// A share that refuses sends nothing back, so the 500 ms timeout ends in null.
			udp.Client.ReceiveTimeout = 500;
			try {
				IPEndPoint from = null;
				return udp.Receive(ref from);
			} catch (SocketException) {
				return null;
			}
		}
	}

	[Fact]
	public void answersFindAndServesFile() {
		int port = startShare(out string root);
		using (var packet = wPacket2.createFromBytes2(sign, find(port, "/a.txt", content.Length, contentHash.ToLowerInvariant()))) {
			// Id 2 is the Found reply, which echoes the path, length and hash of the Find.
			Assert.Equal(2, packet.id);
			Assert.Equal("/a.txt", packet.readStringUShortLength());
			Assert.Equal(content.Length, packet.readLong());
			Assert.Equal(contentHash.ToLowerInvariant(), packet.readStringByteLength());
		}
		Assert.Equal("HTTP/1.1 200 OK shared content", get(port, "/a.txt?length=" + content.Length + "&hash=" + contentHash));
		Assert.True(Wait.until(() => Log.contains("HttpShare has sent a file. '127.0.0.1:")  && Log.contains(root + "/a.txt")));
	}

	[Fact]
	public void refusesWhatDoesNotMatch() {
		int port = startShare(out string root);
		// A wrong hash, a wrong length, a missing file and a path escaping the root each get no
		// reply.
		Assert.Null(find(port, "/a.txt", content.Length, new string('0', 40)));
		Assert.Null(find(port, "/a.txt", content.Length + 1, null));
		Assert.Null(find(port, "/missing.txt", -1, null));
		Assert.Null(find(port, "/..%2Fsecret.txt", -1, null));

		Assert.Equal("HTTP/1.1 403 Forbidden ", get(port, "/..%2Fsecret.txt"));
		Assert.Equal("HTTP/1.1 404 NotFound ", get(port, "/missing.txt"));
		// A length or hash that does not match the file gives 410 Gone.
		Assert.Equal("HTTP/1.1 410 Gone ", get(port, "/a.txt?length=1"));
		Assert.Equal("HTTP/1.1 410 Gone ", get(port, "/a.txt?hash=" + new string('0', 40)));
		// A file of 16 MiB plus one byte is expected to be refused with 503.
		using (var stream = File.Create(Path.Combine(root, "big.bin"))) stream.SetLength(16 * 1024 * 1024 + 1);
		Assert.Equal("HTTP/1.1 503 ServiceUnavailable ", get(port, "/big.bin"));
	}

	[Fact]
	public async Task requestFileFromPeerElseFromRemote() {
		int port = startShare(out string root);
		int remotePort = RawHttp.freePort();
		new wHttpServerAsync3(c => c.responseContentStringUTF8 = "remote " + c.uri.PathAndQuery).start(remotePort);
		// A plain string converts to a wDomainSet.
		wDomainSet remote = "127.0.0.1:" + remotePort;

		string path = "/a.txt?length=" + content.Length + "&hash=" + contentHash;
		var context = await wHttpShare3.httpRequestFile(sign, port, 2000, true, path, content.Length, contentHash, "http", remote, "/r");
		Assert.Equal(HttpStatusCode.OK, context.responseStatusCode);
		Assert.Equal("http://198.51.100.1:" + port + path, context.requestUrl);
		Assert.Equal(content, context.responseContentBytes);

		// No file has this length, so no share answers within 300 ms and the request goes to the
		// remote at /r, which echoes its path.
		context = await wHttpShare3.httpRequestFile(sign, port, 300, true, "/a.txt", content.Length + 1, null, "http", remote, "/r");
		Assert.Equal("remote /r", context.responseContentStringUTF8);
	}
}
