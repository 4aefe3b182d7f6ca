/*
 * Checks wHttpClient against a wHttpServerAsync3 on a free local port. Where a test needs to see
 * the raw request or shape the response byte by byte, it uses a bare TcpListener instead. Most
 * tests are theories that run once per Mode, so DotNetLibrary and norveRio must give the same
 * results; the redirect, deflate and chunked tests run only in norveRio mode. A Context carries
 * the request settings in and the response out, and some tests reuse one context across several
 * requests.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using norveRio;
using Xunit;
using Mode = norveRio.wHttpClient.Mode;

public class HttpClientTests {
	/// <summary>
	/// This is 100,000 characters, ten digits repeated ten thousand times, large enough to span
	/// many reads, several progress callbacks and a deflated body.
	/// </summary>
	static readonly string big = string.Concat(Enumerable.Repeat("0123456789", 10000));

	// /echo answers the method, content type and body; /missing is 404; /redirect is 302 to /echo,
	// at the request's Host, or by a relative Location with ?relative=1.
	static string startServer() {
		int port = RawHttp.freePort();
		new wHttpServerAsync3(context => {
			switch (context.uri.AbsolutePath) {
				case "/echo":
					// type stays null when no content type was sent, so a bodyless GET echoes GET
					// followed by two spaces.
					context.requestHeaderMap.TryGetValue("content-type", out string type);
					context.responseContentStringUTF8 = context.method + " " + type + " " + context.requestContentStringUTF8;
					break;
				case "/big":
					context.responseContentStringUTF8 = big;
					break;
				case "/redirect":
					context.responseStatusCode = HttpStatusCode.Found;
					context.responseHeaderMap["Location"] = (context.queryMap.ContainsKey("relative") ? "" : "http://" + context.requestHeaderMap["host"]) + "/echo";
					break;
				default:
					context.responseStatusCode = HttpStatusCode.NotFound;
					context.responseContentStringUTF8 = "error body";
					break;
			}
		}).start(port);
		return "http://127.0.0.1:" + port;
	}

	// Answers one request on a raw socket with the given pieces, a moment apart, and returns the
	// request's header.
	static async Task<string> serveOnce(wHttpClient.Context context, Mode mode, params string[] pieces) {
		// Port 0 lets the system pick a free port, which is read back from LocalEndpoint when the
		// URL is built.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var serve = Task.Run(() => {
			using (var client = listener.AcceptTcpClient())
			using (var http = new RawHttp(client)) {
				// readResponse takes the request header and then, by its Content-Length, the
				// request body, so the reply starts only after the whole request has arrived.
				string header = http.readResponse(out byte[] body);
				// The pause between pieces makes it likely that each piece reaches the client in a
				// read of its own, which the chunked tests depend on.
				foreach (string piece in pieces) { http.send(piece); Thread.Sleep(200); }
				return header;
			}
		});
		await wHttpClient.request("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/", context, mode);
		listener.Stop();
		return await serve;
	}

	static async Task<string> post(string url, object content, Mode mode) {
		var context = new wHttpClient.Context { requestContent = content };
		return (await wHttpClient.request(url, context, mode)).responseContentStringUTF8;
	}

	[Theory]
	[InlineData(Mode.DotNetLibrary)]
	[InlineData(Mode.norveRio)]
	public async Task getPostAndDownload(Mode mode) {
		string server = startServer();
		var context = await wHttpClient.request(server + "/echo", null, mode);
		Assert.Equal(HttpStatusCode.OK, context.responseStatusCode);
		Assert.Equal("GET  ", context.responseContentStringUTF8);
		// The pattern allows parameters after the content type, such as a charset, before the
		// echoed body.
		Assert.Matches("^POST application/x-www-form-urlencoded.* a=1$", await post(server + "/echo", "a=1", mode));
		// A byte array goes out as application/octet-stream, and the bytes 0x41 0x42 come back as
		// the text AB.
		Assert.Equal("POST application/octet-stream AB", await post(server + "/echo", new byte[] { 0x41, 0x42 }, mode));
		context = new wHttpClient.Context { requestMethod = "PUT", requestContent = "a=1" };
		// Only the request line is checked: the raw server must see PUT on path /.
		Assert.StartsWith("PUT / HTTP/1.1\r\n", await serveOnce(context, mode, "HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n"));

		string file = Path.GetTempFileName();
		context = new wHttpClient.Context { downloadFileName = file };
		await wHttpClient.request(server + "/big", context, mode);
		Assert.Equal(big, File.ReadAllText(file));
		// The same context, still carrying downloadFileName, receives the 404. The test expects
		// the error body in the context and the file to still hold the earlier download.
		context = await wHttpClient.request(server + "/missing", context, mode);
		Assert.Equal(HttpStatusCode.NotFound, context.responseStatusCode);
		Assert.Equal("error body", context.responseContentStringUTF8);
		Assert.Equal(big, File.ReadAllText(file));
	}

	[Theory]
	[InlineData(Mode.DotNetLibrary)]
	[InlineData(Mode.norveRio)]
	public async Task progressAndCompleteCallbacks(Mode mode) {
		string server = startServer();
		int progressCalls = 0, completeCalls = 0;
		var context = new wHttpClient.Context {
			progressCallbackInterval = 10,
			progressCallback = (c, received, length) => { progressCalls++; return true; },
			completeCallback = c => completeCalls++,
		};
		await wHttpClient.request(server + "/big", context, mode);
		Assert.Equal(big, context.responseContentStringUTF8);
		Assert.True(progressCalls > 0);
		// completeCallback runs once per request, while progressCallback may run many times.
		Assert.Equal(1, completeCalls);
		// Returning false stops the transfer, which leaves no response.
		context.progressCallback = (c, received, length) => false;
		await wHttpClient.request(server + "/big", context, mode);
		Assert.NotEqual(HttpStatusCode.OK, context.responseStatusCode);
	}

	[Theory]
	[InlineData(Mode.DotNetLibrary)]
	[InlineData(Mode.norveRio)]
	public async Task domainSetMovesOnUntilOneSucceeds(Mode mode) {
		string good = startServer().Substring(7), dead = "127.0.0.1:" + RawHttp.freePort();
		var domainSet = new wDomainSet(dead, good);
		// Pointing lastSuccessIndex at the dead entry makes the request begin at a domain that
		// fails, so it has to move on.
		domainSet.lastSuccessIndex = System.Array.IndexOf(domainSet.domains, dead);
		var context = await wHttpClient.request("http", domainSet, "/echo", null, null, mode);
		Assert.Equal("GET  ", context.responseContentStringUTF8);
		// After the request, lastSuccessDomain names the domain that answered.
		Assert.Equal(good, domainSet.lastSuccessDomain);
		// The library logs a failed request with its URL (requestW leaves refused connections out).
		if (mode == Mode.DotNetLibrary) Assert.True(Wait.until(() => Log.contains(dead + "/echo")));
	}

	[Fact]
	public async Task requestWFollows302AndInflatesDeflate() {
		string server = startServer();
		var context = await wHttpClient.request(server + "/redirect", null, Mode.norveRio);
		Assert.Equal("GET  ", context.responseContentStringUTF8);
		// The relative form checks that Location is resolved against the current URL.
		context = await wHttpClient.request(server + "/redirect?relative=1", null, Mode.norveRio);
		Assert.Equal("GET  ", context.responseContentStringUTF8);
		context = await wHttpClient.request(server + "/big", null, Mode.norveRio);
		// The server deflates the large body in this mode, yet the context still exposes the
		// inflated text.
		Assert.Equal("deflate", context.tryGetResponseHeaderW("content-encoding"));
		Assert.Equal(big, context.responseContentStringUTF8);
	}

	[Fact]
	public async Task requestWReadsChunkedBody() {
		const string header = "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n";
		var context = new wHttpClient.Context();
		// Chunk sizes are hex: 5 covers hello, 10 covers the 16 characters of " world, chunked!",
		// and 0 ends the body.
		await serveOnce(context, Mode.norveRio, header + "5\r\nhello\r\n10\r\n world, chunked!\r\n0\r\n\r\n");
		Assert.Equal("hello world, chunked!", context.responseContentStringUTF8);
		// A size line whose line feed comes in a later read.
		await serveOnce(context, Mode.norveRio, header + "5\r\nhello\r\n10\r", "\n world, chunked!\r\n0\r\n\r\n");
		Assert.Equal("hello world, chunked!", context.responseContentStringUTF8);
		// A size line cut short, then more than a buffer: a short chunk and a long one after it.
		string digits = big.Substring(0, 4096);
		await serveOnce(context, Mode.norveRio, header + "3\r\nabc\r\n1", "\r\nX\r\n1000\r\n" + digits + "\r\n0\r\n\r\n");
		Assert.Equal("abcX" + digits, context.responseContentStringUTF8);
	}
}
