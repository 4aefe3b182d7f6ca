/*
 * Drives a wHttpServerAsync3 echo handler with hand-written requests over RawHttp, so every byte
 * on the wire is under the test's control. It checks keep-alive across several requests,
 * 100-continue and deflate, and closing the connection on malformed or oversized requests and on
 * parse errors. It also covers a WebSocket upgrade followed by masked frames.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using norveRio;
using Xunit;

public class HttpServerTests {
	// Echoes the method, the decoded query value "a" and the request body.
	static int startEchoServer() {
		int port = RawHttp.freePort();
		var server = new wHttpServerAsync3(context => {
			if (context.isWebSocket) {
				// A WebSocket message is answered with a frame and the handler returns, so no HTTP
				// response body is set.
				context.connection.sendWebSocket("echo " + (context.isWebSocketPayloadText ? "text " : "binary ") + context.webSocketPayloadString);
				return;
			}
			// queryMap holds decoded values, so a=b%20c gives "b c".
			context.queryMap.TryGetValue("a", out string a);
			context.responseContentStringUTF8 = context.method + " " + a + " " + context.requestContentStringUTF8;
		});
		server.start(new IPEndPoint(IPAddress.Loopback, port));
		return port;
	}

	[Fact]
	public void getAndPostOnOneConnectionThenClose() {
		using (var http = new RawHttp(startEchoServer())) {
			http.send("GET /x?a=b%20c&d=e HTTP/1.1\r\nHost: h\r\n\r\n");
			Assert.StartsWith("HTTP/1.1 200 OK\r\n", http.readResponse(out byte[] body));
			Assert.Equal("GET b c ", Encoding.UTF8.GetString(body));

			http.send("POST /x HTTP/1.1\r\nHost: h\r\nContent-Length: 5\r\n\r\nhello");
			http.readResponse(out body);
			// This request has no query, so a is null and two spaces separate POST from the body.
			Assert.Equal("POST  hello", Encoding.UTF8.GetString(body));

			http.send("GET /x?a=1 HTTP/1.1\r\nHost: h\r\nConnection: close\r\n\r\n");
			http.readResponse(out body);
			Assert.Equal("GET 1 ", Encoding.UTF8.GetString(body));
			// Connection: close makes the server end the connection after this response.
			Assert.True(http.isClosed());
		}
	}

	[Fact]
	public void postWaitsAfterExpectContinueAndDeflatesWhenAccepted() {
		using (var http = new RawHttp(startEchoServer())) {
			http.send("POST /x HTTP/1.1\r\nHost: h\r\nExpect: 100-continue\r\nAccept-Encoding: gzip, deflate\r\nContent-Length: 3\r\n\r\n");
			// The server must answer 100 Continue before the client sends the three body bytes.
			Assert.Equal("HTTP/1.1 100 Continue\r\n\r\n", http.readHeader());
			http.send("abc");
			string header = http.readResponse(out byte[] body);
			Assert.Contains("Content-Encoding: deflate\r\n", header);
			// DeflateStream reads raw deflate data, which is what the server sends under
			// Content-Encoding: deflate.
			using (var inflated = new StreamReader(new DeflateStream(new MemoryStream(body), CompressionMode.Decompress))) {
				Assert.Equal("POST  abc", inflated.ReadToEnd());
			}
		}
	}

	/// <summary>
	/// The cases are a POST body with no Content-Length, a request line with no HTTP version, and a
	/// PUT; each is expected to end the connection.
	/// </summary>
	[Theory]
	[InlineData("POST /x HTTP/1.1\r\nHost: h\r\n\r\nabc")]
	[InlineData("GET /x\r\nHost: h\r\n\r\n")]
	[InlineData("PUT /x HTTP/1.1\r\nHost: h\r\nContent-Length: 0\r\n\r\n")]
	public void badRequestClosesTheConnection(string request) {
		using (var http = new RawHttp(startEchoServer())) {
			http.send(request);
			Assert.True(http.isClosed());
		}
	}

	[Fact]
	public void headerLongerThanTheReceiveBufferClosesTheConnection() {
		using (var http = new RawHttp(startEchoServer())) {
			// A header value of 5000 characters, expected to exceed the server's receive buffer.
			http.send("GET /x HTTP/1.1\r\nHost: h\r\nX-Long: " + new string('x', 5000) + "\r\n\r\n");
			Assert.True(http.isClosed());
		}
	}

	[Fact]
	public void parseErrorIsLoggedAndClosesTheConnection() {
		using (var http = new RawHttp(startEchoServer())) {
			// The space inside the host name makes building the request URI fail; the test then
			// looks for UriFormatException in the log.
			http.send("GET /x HTTP/1.1\r\nHost: bad host\r\n\r\n");
			Assert.True(http.isClosed());
		}
		Assert.True(Wait.until(() => Log.contains("System.UriFormatException")));
	}

	/// <summary>
	/// Client frames must be masked. Byte 0 sets FIN together with the opcode, and byte 1 sets the
	/// mask bit with a length that fits in seven bits. Four mask bytes follow, then the payload
	/// XORed with mask[i % 4]; "hi" becomes an 8-byte frame.
	/// </summary>
	static byte[] frame(int opcode, byte[] payload) {
		byte[] mask = { 1, 2, 3, 4 };
		var bytes = new byte[6 + payload.Length];
		bytes[0] = (byte)(0x80 | opcode);
		bytes[1] = (byte)(0x80 | payload.Length);
		Array.Copy(mask, 0, bytes, 2, 4);
		for (int i = 0; i < payload.Length; i++) bytes[6 + i] = (byte)(payload[i] ^ mask[i % 4]);
		return bytes;
	}

	/// <summary>
	/// Server frames come unmasked, so head[1] is the payload length itself; 0x81 is FIN plus the
	/// text opcode.
	/// </summary>
	static string readFrame(RawHttp http) {
		byte[] head = http.read(2);
		Assert.Equal(0x81, head[0]);
		return Encoding.UTF8.GetString(http.read(head[1]));
	}

	[Fact]
	public void webSocketUpgradeEchoAndClose() {
		using (var http = new RawHttp(startEchoServer())) {
			const string key = "dGhlIHNhbXBsZSBub25jZQ==";
			http.send("GET /ws HTTP/1.1\r\nHost: h\r\nConnection: keep-alive, Upgrade\r\nUpgrade: websocket\r\nSec-WebSocket-Key: " + key + "\r\n\r\n");
			string header = http.readResponse(out byte[] body);
			Assert.StartsWith("HTTP/1.1 101 ", header);
			// The accept value is the base64 SHA-1 of the key joined with the fixed WebSocket
			// GUID, as the WebSocket standard defines it.
			Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", header);

			http.send(frame(1, Encoding.UTF8.GetBytes("hi")));
			Assert.Equal("echo text hi", readFrame(http));
			// Opcode 2 is binary, but the reply is still a text frame, with the payload shown as
			// AB.
			http.send(frame(2, new byte[] { 0x41, 0x42 }));
			Assert.Equal("echo binary AB", readFrame(http));

			// Opcode 8 is close; with an empty payload the server is expected to drop the
			// connection.
			http.send(frame(8, new byte[0]));
			Assert.True(http.isClosed());
		}
	}
}
