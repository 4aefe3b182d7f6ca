/*
 * Exercises wSocketAsync4 over loopback through small subclasses that override its callbacks: a
 * TCP echo server with a ping client, and a pair of UDP endpoints. Each test starts the I/O, then
 * polls the subclasses' volatile fields with Wait.until, because the callbacks that set them run
 * on other threads.
 */
using System.Net;
using System.Text;
using norveRio;
using Xunit;

public class SocketTests {
	// Echoes what it receives; the listening instance keeps the connection it accepted.
	class EchoServer : wSocketAsync4 {
		public volatile wSocketAsync4 accepted;
		public override void onAccepted(wSocketAsync4 tcpAsync) {
			accepted = tcpAsync;
		}
		public override bool onReceived(int length) {
			// Sends the whole of recvStream back as one buffer, not just the latest length bytes.
			beginSend(recvStream.ToArray());
			recvStream.Position = recvStream.Length;
			pullRecvStream();
			return true;
		}
		public override bool onSent(byte[] buffer, int offset, int length, object arg) {
			return true;
		}
	}

	// Sends "ping" once connected and shuts its sending side down once the echo is back.
	class PingClient : wSocketAsync4 {
		public volatile string received = "";
		public volatile bool sent;
		public override void onConnected() {
			// Offset 2 skips the "xx" prefix, so only the 4 bytes of "ping" go out, which is what
			// onSent checks for.
			beginSend(Encoding.ASCII.GetBytes("xxping"), 2);
		}
		public override bool onSent(byte[] buffer, int offset, int length, object arg) {
			sent = length == 4;
			return true;
		}
		public override bool onReceived(int length) {
			received = Encoding.ASCII.GetString(recvStream.ToArray());
			// The send side is shut down only once the complete echo has arrived, so a partial
			// read does not end the exchange early.
			if (received == "ping") postShutdownSend();
			return true;
		}
	}

	class Udp : wSocketAsync4 {
		public volatile string received;
		public volatile int sentLength;
		public override void onReceivedFrom(IPEndPoint ipEndPoint, int length, byte[] buffer) {
			received = Encoding.ASCII.GetString(buffer, 0, length) + " from " + ipEndPoint.Address;
		}
		public override void onSentTo(IPEndPoint ipEndPoint, int length) {
			sentLength = length;
		}
	}

	[Fact]
	public void tcpAcceptConnectSendReceiveShutdown() {
		int port = RawHttp.freePort();
		var server = new EchoServer();
		// The factory builds a fresh EchoServer for each accepted connection.
		Assert.True(server.listen(port, () => new EchoServer()));
		var client = new PingClient();
		Assert.True(client.beginConnect(new IPEndPoint(IPAddress.Loopback, port)));
		// Both flags are needed because they are set from separate send and receive callbacks.
		Assert.True(Wait.until(() => client.received == "ping" && client.sent));
		Assert.Equal("127.0.0.1", server.accepted.remoteIpStr);
		// The shutdown reaches the server as the end of the stream, and it cleans up.
		Assert.True(Wait.until(() => server.accepted.socket == null));
	}

	[Fact]
	public void udpSendToFromOffset() {
		var receiver = new Udp();
		// Port 0 lets the system pick a free port, and a null result means the bind succeeded.
		Assert.Null(receiver.bindUdp(new IPEndPoint(IPAddress.Loopback, 0)));
		var sender = new Udp();
		Assert.Null(sender.bindUdp());
		// The receiver's actual port is read back from its socket, and offset 2 drops "xx", so 5
		// bytes ("hello") arrive and sentLength is 5.
		sender.beginSendTo((IPEndPoint)receiver.socket.LocalEndPoint, Encoding.ASCII.GetBytes("xxhello"), 2);
		Assert.True(Wait.until(() => receiver.received != null));
		Assert.Equal("hello from 127.0.0.1", receiver.received);
		Assert.Equal(5, sender.sentLength);
	}
}
