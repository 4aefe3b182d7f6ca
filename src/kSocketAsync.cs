using System;
using System.Net;
using System.Net.Sockets;

namespace norveRio {
	/// <summary>
	/// wSocketAsync4 in the form that the HTTP server and the share's UDP listener call: an
	/// accepted connection stays open until the subclass closes it, and completions arrive as
	/// contexts.
	/// </summary>
	public class kSocketAsync : wSocketAsync4 {
		public class TcpContext {
			public Exception exception;
		}

		public class UdpContext {
			public Exception exception;
			public IPEndPoint remoteEndPoint;
			public byte[] buffer;
			public int bufferLegnth;
		}

		public EndPoint remoteEndPoint => socket.RemoteEndPoint;

		public bool beginAccept(EndPoint endPoint, Func<kSocketAsync> acceptedSocketCreator) {
			return listen(endPoint, acceptedSocketCreator);
		}

		public Exception beginReceiveFrom(int port, int receiveFromCount, int bufferSize) {
			return bindUdp(port, receiveFromCount, bufferSize);
		}

		public void beginSendTo(IPEndPoint ipEndPoint, byte[] buffer, int offset, int length, object arg) {
			beginSendTo(ipEndPoint, buffer, offset, length);
		}

		// graceful closes after the queued sends; otherwise the connection closes at once.
		public void close(bool graceful) {
			if (graceful) postShutdownSend(); else postTcpClose();
		}

		public override void onAccepted(wSocketAsync4 tcpAsync) {
			onAccepted(null, (kSocketAsync)tcpAsync);
		}
		public virtual void onAccepted(Exception exception, kSocketAsync acceptedSocket) {
		}

		public override bool onSent(byte[] buffer, int offset, int length, object arg) {
			onSent(new TcpContext());
			return true;
		}
		public virtual void onSent(TcpContext context) {
		}

		public override bool onReceived(int length) {
			onReceived(null, SocketError.Success);
			return true;
		}
		public virtual void onReceived(Exception exception, SocketError socketError) {
		}

		public override void onReceivedFrom(IPEndPoint ipEndPoint, int length, byte[] buffer) {
			onReceivedFrom(new UdpContext { remoteEndPoint = ipEndPoint, buffer = buffer, bufferLegnth = length });
		}
		public virtual void onReceivedFrom(UdpContext context) {
		}

		public override void onSentTo(IPEndPoint ipEndPoint, int length) {
			onSentTo(new UdpContext { remoteEndPoint = ipEndPoint, bufferLegnth = length });
		}
		public virtual void onSentTo(UdpContext context) {
		}
	}
}
