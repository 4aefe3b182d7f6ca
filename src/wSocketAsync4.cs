/*
 * Wraps a Socket with Begin/End asynchronous calls for TCP listening, accepting, connecting,
 * sending and receiving, and for UDP binding, sending and receiving datagrams. Subclasses react by
 * overriding the on* methods. Every TCP completion goes through tcpCommonCallback, which runs them
 * one at a time per object in arrival order. A false result or an exception there releases the
 * socket and buffers through cleanup. TCP sends are queued so only one BeginSend is in flight, and
 * a posted shutdown waits for that queue to drain. UDP completions run directly on the callback
 * threads and re-post their receive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace norveRio {
	public class wSocketAsync4 {
		/// <summary>
		/// One queued TCP send. orgOffset and orgSize are what onSent reports, while currentOffset
		/// and leftSize advance as partial sends complete.
		/// </summary>
		private class SendData {
			public wSocketAsync4 socketAsync;
			public byte[] buffer;
			public int orgOffset;
			public int orgSize;
			public int currentOffset;
			public int leftSize;
			public object arg;
		}
		/// <summary>
		/// Only the single static instance at socketAsyncException is thrown, so it carries no
		/// per-call detail.
		/// </summary>
		protected class SocketAsyncException : Exception { };

		private enum ECallbackType {
			Accept,
			Connect,
			Send,
			Receive,
			SendTo,
			ReceiveFrom,
			Close
		}

		public Socket socket;
		public Enum socketStatus;
		public uint remoteIpUInt;
		public IDisposable disposeOnCleanup;
		/// <summary>
		/// Factory the listener calls for each accepted connection; the Accept case then fills in
		/// the new object's socket, remote IP and buffers.
		/// </summary>
		private Func<wSocketAsync4> acceptedSocketCreator;
		/// <summary>
		/// Exists only after a connect or accept completes. Its head is the send in flight, and it
		/// also serves as the lock for send state.
		/// </summary>
		private Queue<SendData> sendQueue;
		/// <summary>
		/// Shutdown was requested while sends were still queued; the Send completion performs it
		/// once the queue empties.
		/// </summary>
		private bool isShutdownPosted;
		private bool isShutdowned;
		/// <summary>
		/// Accumulates received bytes across receives. It is rewound to position 0 before each
		/// onReceived call.
		/// </summary>
		protected MemoryStream recvStream;
		protected byte[] recvBuffer;

		public string remoteIpStr {
			get {
				return wStatic.ipToString(remoteIpUInt);
			}
		}
		/// <summary>
		/// Each resource is released in its own try, so one failure does not skip the others.
		/// Nulling socket makes tcpCommonCallback skip any entries still queued.
		/// </summary>
		private void cleanup() {
			try {
				if (socket != null) {
					socket.Close();
					socket = null;
				}
			} catch (Exception) { }
			try {
				if (recvStream != null) {
					recvStream.Close();
					recvStream.Dispose();
					recvStream = null;
				}
			} catch (Exception) { }
			try {
				if (disposeOnCleanup != null) {
					disposeOnCleanup.Dispose();
					disposeOnCleanup = null;
				}
			} catch (Exception) { }
		}
		/// <summary>
		/// Posts one pending accept. The Accept case posts another after each completion, so the
		/// number outstanding stays at what listen started.
		/// </summary>
		public void beginAccept() {
			socket.BeginAccept((IAsyncResult asyncResult) => {
				tcpCommonCallback(asyncResult, ECallbackType.Accept);
			}, null);
		}
		public Exception bindUdp(int port = 0, int receiveFromCount = 4, int bufferSize = 65536) {
			return bindUdp(new IPEndPoint(IPAddress.Any, port), receiveFromCount, bufferSize);
		}
		/// <summary>
		/// Returns null on success or the exception on failure. It posts receiveFromCount receives,
		/// each with its own buffer, so datagrams can be handled in parallel. Clearing
		/// HANDLE_FLAG_INHERIT stops child processes from inheriting the handle.
		/// </summary>
		public Exception bindUdp(EndPoint endPoint, int receiveFromCount = 4, int bufferSize = 65536) {
			try {
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				socket.EnableBroadcast = true;
				socket.Bind(endPoint);
				socket.SendBufferSize = 1024 * 1024;
				socket.ReceiveBufferSize = 1024 * 1024;
				SetHandleInformation(socket.Handle, HANDLE_FLAG_INHERIT, 0);

				for(int i = 0; i < receiveFromCount; i++) {
					beginReceiveFrom(new byte[bufferSize]);
				}
				return null;
			}
			catch(Exception ex) {
				try {
					socket.Close();
					socket.Dispose();
					socket = null;
				}
				catch(Exception) { }
				return ex;
			}
		}
		public bool listen(int port, Func<wSocketAsync4> acceptedSocketCreator, int acceptCount = 8, bool logException = true) {
			return listen(new IPEndPoint(IPAddress.Any, port), acceptedSocketCreator, acceptCount, logException);
		}
		/// <summary>
		/// Backlog is int.MaxValue and acceptCount accepts are posted at once. On failure it
		/// optionally logs, closes the socket, drops the factory and returns false.
		/// </summary>
		public bool listen(EndPoint endPoint, Func<wSocketAsync4> acceptedSocketCreator, int acceptCount = 8, bool logException = true) {
			try {
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				socket.Bind(endPoint);
				socket.Listen(int.MaxValue);
				SetHandleInformation(socket.Handle, HANDLE_FLAG_INHERIT, 0);

				this.acceptedSocketCreator = acceptedSocketCreator;
				for(int i = 0; i < acceptCount; i++) {
					beginAccept();
				}
				return true;
			}
			catch(Exception ex) {
				if(logException) {
					wStatic.log(ex);
				}
				try {
					socket.Close();
					socket.Dispose();
					socket = null;
				}
				catch(Exception) { }
				this.acceptedSocketCreator = null;
				return false;
			}
		}
		/// <summary>
		/// True only means the connect was posted. Success or failure arrives in the Connect case,
		/// which creates the send queue and receive buffers.
		/// </summary>
		public bool beginConnect(IPEndPoint ipEndPoint) {
			try {
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				SetHandleInformation(socket.Handle, HANDLE_FLAG_INHERIT, 0);

				socket.BeginConnect(ipEndPoint, (IAsyncResult asyncResult) => {
					tcpCommonCallback(asyncResult, ECallbackType.Connect);
				}, null);
				return true;
			}
			catch(Exception) {
				try {
					socket.Close();
					socket.Dispose();
					socket = null;
				}
				catch(Exception) { }
				return false;
			}
		}
		/// <summary>
		/// Read when buffers are created, at connect or when copied to an accepted socket. Changing
		/// it afterwards does not resize an existing recvBuffer.
		/// </summary>
		public int recvBufferSize = 4096;

		/// <summary>
		/// A size of -1 sends the rest of the buffer: a length of 100 at offset 10 gives 90 bytes.
		/// Only the caller whose item makes the queue length 1 starts sending. Later items are
		/// started by the Send completion.
		/// </summary>
		public void beginSend(byte[] buffer, int offset = 0, int size = -1, object arg = null) {
			lock(sendQueue) {
				if(isShutdownPosted || isShutdowned) {
					throw socketAsyncException;
				}
				sendQueue.Enqueue(new SendData {
					socketAsync = this,
					buffer = buffer,
					orgOffset = offset,
					orgSize = (size == -1 ? buffer.Length - offset : size),
					currentOffset = offset,
					leftSize = (size == -1 ? buffer.Length - offset : size),
					arg = arg,
				});
				// A count above 1 means a send is already running and will reach this item.
				if(sendQueue.Count != 1) {
					return;
				}
			}
			try {
				beginSend();
			}
			catch(Exception) {
				throw socketAsyncException;
			}
		}
		/// <summary>
		/// Sends whatever remains of the head item, which stays queued until leftSize reaches 0.
		/// </summary>
		private void beginSend() {
			SendData sendData;
			lock(sendQueue) {
				sendData = sendQueue.Peek();
			}
			socket.BeginSend(sendData.buffer, sendData.currentOffset, sendData.leftSize, SocketFlags.None, (IAsyncResult asyncResult) => {
				tcpCommonCallback(asyncResult, ECallbackType.Send);
			}, null);
		}

		/// <summary>
		/// Posting errors are swallowed. The endpoint travels as the async state so onSentTo can
		/// report it.
		/// </summary>
		public void beginSendTo(IPEndPoint ipEndPoint, byte[] buffer, int offset = 0, int length = -1) {
			try {
				// A length of -1 sends the rest of the buffer from offset, as beginSend does.
				socket.BeginSendTo(buffer, offset, length == -1 ? buffer.Length - offset : length, SocketFlags.None, ipEndPoint, (IAsyncResult asyncResult) => {
					udpCommonCallback(asyncResult, ECallbackType.SendTo);
				}, ipEndPoint);
			}
			catch(Exception) {
			}
		}

		/// <summary>
		/// Always receives into recvBuffer from offset 0. A posting failure becomes
		/// socketAsyncException, which inside tcpCommonCallback leads to cleanup.
		/// </summary>
		public void beginReceive() {
			try {
				socket.BeginReceive(recvBuffer, 0, recvBuffer.Length, SocketFlags.None, (IAsyncResult asyncResult) => {
					tcpCommonCallback(asyncResult, ECallbackType.Receive);
				}, null);
			}
			catch(Exception) {
				throw socketAsyncException;
			}
		}

		/// <summary>
		/// The state tuple carries this buffer back, so each receive slot reuses its own array.
		/// ObjectDisposedException means the socket is closed and stops the loop. Other errors are
		/// logged and the post is retried.
		/// </summary>
		public void beginReceiveFrom(byte[] buffer = null) {
			if(buffer == null) {
				buffer = new byte[65536];
			}
			EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
			while(true) {
				try {
					socket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remoteEndPoint, (IAsyncResult asyncResult) => {
						udpCommonCallback(asyncResult, ECallbackType.ReceiveFrom);
					}, Tuple.Create(remoteEndPoint, buffer));
				}
				catch(Exception ex) {
					if(ex is ObjectDisposedException) {
						throw socketAsyncException;
					}
					else {
						wStatic.log(ex);
						continue;
					}
				}
				break;
			}
		}

		/// <summary>
		/// Closes the socket only, leaving the field, recvStream and disposeOnCleanup to cleanup.
		/// </summary>
		public void close() {
			try {
				if(socket != null) {
					socket.Close();
				}
			}
			catch(Exception) { }
		}

		/// <summary>
		/// With nothing queued, the send side shuts down at once. Otherwise the Send completion
		/// does it after the last queued item.
		/// </summary>
		public void postShutdownSend() {
			isShutdownPosted = true;
			lock(sendQueue) {
				if(sendQueue.Count == 0) {
					isShutdownPosted = false;
					isShutdowned = true;
					socket.Shutdown(SocketShutdown.Send);
				}
			}
		}

		/// <summary>
		/// Queues a Close entry behind any pending completions. That case leaves toContinue false,
		/// so processing ends in cleanup.
		/// </summary>
		public void postTcpClose() {
			tcpCommonCallback(null, ECallbackType.Close);
		}

		private Queue<Tuple<IAsyncResult, ECallbackType>> callbackQueue = new Queue<Tuple<IAsyncResult, ECallbackType>>();
		/// <summary>
		/// The thread whose entry makes the count 1 becomes the processor, and other threads only
		/// enqueue and return. The entry being handled stays at the head and is dequeued at the
		/// next turn, so later arrivals always see a count above 1 and never run concurrently.
		/// </summary>
		private void tcpCommonCallback(IAsyncResult _asyncResult, ECallbackType _callbackType) {
			lock(callbackQueue) {
				callbackQueue.Enqueue(Tuple.Create(_asyncResult, _callbackType));
				if(callbackQueue.Count > 1) {
					return;
				}
			}
			for(bool isFirst = true; ; ) {
				IAsyncResult asyncResult;
				ECallbackType callbackType;
				lock(callbackQueue) {
					if(isFirst) {
						isFirst = false;
					}
					else {
						callbackQueue.Dequeue();
					}
					if(callbackQueue.Count == 0) {
						break;
					}
					var entry = callbackQueue.Peek();
					asyncResult = entry.Item1;
					callbackType = entry.Item2;
				}
				// After cleanup, the remaining entries are drained without being handled.
				if(socket == null) {
					continue;
				}
				bool toContinue = false;
				try {
					switch(callbackType) {
						// A failure on the accepted socket closes only that socket. The listener
						// always re-posts an accept and keeps running.
						case ECallbackType.Accept: {
								try {
									var acceptedSocket = socket.EndAccept(asyncResult);
									try {
										var acceptedSocketAsync = acceptedSocketCreator();
										acceptedSocketAsync.socket = acceptedSocket;
										acceptedSocketAsync.remoteIpUInt = wStatic.endPointToIpUInt(acceptedSocket.RemoteEndPoint);

										acceptedSocketAsync.recvBufferSize = recvBufferSize;
										acceptedSocketAsync.sendQueue = new Queue<SendData>();
										acceptedSocketAsync.recvStream = new MemoryStream();
										acceptedSocketAsync.recvBuffer = new byte[recvBufferSize];
										onAccepted(acceptedSocketAsync);
										acceptedSocketAsync.beginReceive();
									}
									catch(Exception) {
										try {
											acceptedSocket.Close();
											acceptedSocket.Dispose();
											acceptedSocket = null;
										}
										catch(Exception) { }
									}
								}
								catch(Exception) { }
								toContinue = true;
								beginAccept();
							}
							break;
						// A failed EndConnect throws, which ends in cleanup.
						case ECallbackType.Connect: {
								socket.EndConnect(asyncResult);
								remoteIpUInt = wStatic.endPointToIpUInt(socket.RemoteEndPoint);
								sendQueue = new Queue<SendData>();
								recvStream = new MemoryStream();
								recvBuffer = new byte[recvBufferSize];
								onConnected();
								toContinue = true;
								beginReceive();
							}
							break;
						// Example: leftSize 100 and 60 bytes sent gives currentOffset +60 and
						// leftSize 40. The item stays at the head and the next BeginSend sends the
						// remaining 40. The next send is posted before onSent runs, and onSent
						// returning false closes the connection.
						case ECallbackType.Send: {
								var bytesTransferred = socket.EndSend(asyncResult, out var socketError);
								lock(sendQueue) {
									var sendData = sendQueue.Peek();
									if(bytesTransferred >= 0) {
										if(bytesTransferred > sendData.leftSize) {
											throw socketAsyncException;
										}
										sendData.currentOffset += bytesTransferred;
										sendData.leftSize -= bytesTransferred;
										if(sendData.leftSize == 0) {
											sendQueue.Dequeue();
										}
									}
									toContinue = socketError == SocketError.Success && !(bytesTransferred < 0);
									if(toContinue) {
										if(sendQueue.Count > 0) {
											beginSend();
										}
										if(sendData.leftSize == 0) {
											toContinue = onSent(sendData.buffer, sendData.orgOffset, sendData.orgSize, sendData.arg);
										}
										if(sendQueue.Count == 0 && isShutdownPosted) {
											isShutdownPosted = false;
											isShutdowned = true;
											socket.Shutdown(SocketShutdown.Send);
										}
									}
								}
							}
							break;
						// New bytes are appended at the end, then the stream is rewound so
						// onReceived sees all unconsumed data from the start. Zero bytes or an
						// error end in cleanup without calling onReceived.
						case ECallbackType.Receive: {
								var bytesTransferred = socket.EndReceive(asyncResult, out var socketError);
								if(bytesTransferred > 0) {
									recvStream.Seek(0, SeekOrigin.End);
									recvStream.Write(recvBuffer, 0, bytesTransferred);
								}
								recvStream.Seek(0, SeekOrigin.Begin);
								toContinue = socketError == SocketError.Success && bytesTransferred > 0 && onReceived(bytesTransferred);
								if(toContinue) {
									beginReceive();
								}
							}
							break;
						// UDP completions go to udpCommonCallback, so these cases do nothing here.
						// Close leaves toContinue false.
						case ECallbackType.SendTo:
							break;
						case ECallbackType.ReceiveFrom:
							break;
						case ECallbackType.Close:
							break;
					}
				}
				catch(Exception) {
					toContinue = false;
				}
				if(!toContinue) {
					cleanup();
				}
			}
		}
		static protected SocketAsyncException socketAsyncException = new SocketAsyncException();

		/// <summary>
		/// The default handlers close the connection; overrides must start their own work to keep
		/// it open.
		/// </summary>
		public virtual void onAccepted(wSocketAsync4 tcpAsync) {
			tcpAsync.postTcpClose();
		}
		public virtual void onConnected() {
			postTcpClose();
		}
		/// <summary>
		/// Returning false closes the connection, so by default it closes after the first completed
		/// send.
		/// </summary>
		public virtual bool onSent(byte[] buffer, int offset, int length, object arg) {
			return false;
		}
		public virtual bool onReceived(int length) {
			return false;
		}

		/// <summary>
		/// Not serialized, so several receive completions may run at once. Each completed receive
		/// re-posts on the same buffer even after an error. A throw from beginReceiveFrom on a
		/// closed socket is caught here, which ends that receive slot.
		/// </summary>
		private void udpCommonCallback(IAsyncResult asyncResult, ECallbackType callbackType) {
			try {
				int bytesTransferred = -1;

				switch(callbackType) {
					case ECallbackType.SendTo:
						try {
							bytesTransferred = socket.EndSendTo(asyncResult);
						}
						catch(Exception) { }
						if(bytesTransferred >= 0) {
							onSentTo((IPEndPoint) asyncResult.AsyncState, bytesTransferred);
						}
						break;
					case ECallbackType.ReceiveFrom:
						var state = (Tuple<EndPoint, byte[]>) asyncResult.AsyncState;
						EndPoint remoteEndPoint = state.Item1;
						byte[] buffer = state.Item2;
						try {
							bytesTransferred = socket.EndReceiveFrom(asyncResult, ref remoteEndPoint);
						}
						catch(Exception) { }
						if(bytesTransferred > 0) {
							try {
								onReceivedFrom((IPEndPoint) remoteEndPoint, bytesTransferred, buffer);
							}
							catch(Exception) { }
						}
						beginReceiveFrom(buffer);
						break;
				}
			}
			catch(Exception) { }
		}
		public virtual void onSentTo(IPEndPoint ipEndPoint, int length) {

		}
		public virtual void onReceivedFrom(IPEndPoint ipEndPoint, int length, byte[] buffer) {

		}

		protected void pullRecvStream() {
			wStatic.pullMemoryStream(recvStream);
		}

		#region API
		[DllImport("kernel32.dll")]
		protected static extern bool SetHandleInformation(IntPtr hObject, uint dwMask, uint dwFlags);

		protected const uint HANDLE_FLAG_INHERIT = 0x00000001;
		protected const uint HANDLE_FLAG_PROTECT_FROM_CLOSE = 0x00000002;
		#endregion
	}
}
