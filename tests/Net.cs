using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// Raw HTTP over a TcpClient, to talk to the library's servers as another program would.
public class RawHttp : IDisposable {
	public TcpClient client;
	public NetworkStream stream;

	public RawHttp(int port) : this(new TcpClient("127.0.0.1", port)) {
	}

	public RawHttp(TcpClient client) {
		this.client = client;
		client.ReceiveTimeout = 5000;
		stream = client.GetStream();
	}

	public static int freePort() {
		var listener = new TcpListener(IPAddress.Any, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	public void send(string text) {
		send(Encoding.UTF8.GetBytes(text));
	}

	public void send(byte[] bytes) {
		stream.Write(bytes, 0, bytes.Length);
	}

	public string readHeader() {
		var sb = new StringBuilder();
		while (!sb.ToString().EndsWith("\r\n\r\n")) {
			int b = stream.ReadByte();
			if (b < 0) return null;
			sb.Append((char)b);
		}
		return sb.ToString();
	}

	public byte[] read(int length) {
		byte[] bytes = new byte[length];
		for (int n = 0; n < length;) {
			int read = stream.Read(bytes, n, length - n);
			if (read <= 0) throw new EndOfStreamException();
			n += read;
		}
		return bytes;
	}

	// Status line and headers, and the body by Content-Length.
	public string readResponse(out byte[] body) {
		string header = readHeader();
		var match = System.Text.RegularExpressions.Regex.Match(header ?? "", "Content-Length: (\\d+)");
		body = read(match.Success ? int.Parse(match.Groups[1].Value) : 0);
		return header;
	}

	// True when the peer has ended the connection.
	public bool isClosed() {
		try {
			return stream.Read(new byte[1], 0, 1) == 0;
		} catch (IOException e) when ((e.InnerException as SocketException)?.SocketErrorCode == SocketError.ConnectionReset) {
			return true; // a time-out is no close, and throws on
		}
	}

	public void Dispose() {
		client.Close();
	}
}

public static class Wait {
	public static bool until(Func<bool> condition) {
		for (int i = 0; i < 500; i++) {
			if (condition()) return true;
			Thread.Sleep(20);
		}
		return condition();
	}
}

// The log file that the library's own logger (wStatic's) writes today.
public static class Log {
	static readonly string fileName = new norveRio.wLogger().currentLogFileName;

	public static bool contains(string text) {
		if (!File.Exists(fileName)) return false;
		using (var reader = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))) {
			return reader.ReadToEnd().Contains(text);
		}
	}
}
