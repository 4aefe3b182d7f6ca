/*
 * Serves files below one root directory to peers on the local network, and fetches files from such
 * peers. An instance runs an HTTP server whose handler returns whole files. It also runs a UDP
 * listener on the same port that answers a Find broadcast only when it holds a file with the asked
 * path, length and SHA-1. A background thread recreates either one whenever its socket is null.
 * The static httpRequestFile is the client side: it broadcasts Find, gathers the hosts that answer
 * Found within the timeout and tries them over plain HTTP, falling back to the remote domain set
 * unless one answers 200.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace norveRio {
	public class wHttpShare3 {
		/// <summary>
		/// Cap on a shared file's size in bytes (16 MiB). Larger files are neither announced over
		/// UDP nor served over HTTP, since the handler reads a whole file into memory.
		/// </summary>
		private static long fileSizeLimit = 16 * 1024 * 1024;

		private byte[] udpPacketSign;
		private int port;
		private string rootDirectory;

		private wHttpServerAsync3 httpServerAsync;
		private wHttpShareUdp httpShareUdp;

		protected const UInt32 HANDLE_FLAG_INHERIT = 1;
		protected const UInt32 HANDLE_FLAG_PROTECT_FROM_CLOSE = 2;
		/// <summary>
		/// Called with mask HANDLE_FLAG_INHERIT and flags 0, it clears the inherit flag on the
		/// client socket's handle, so processes started later don't inherit it.
		/// </summary>
		[DllImport("kernel32.dll")]
		protected static extern Boolean SetHandleInformation(IntPtr hObject, UInt32 dwMask, UInt32 dwFlags);

		/// <summary>
		/// A null rootDirectory falls back to wStatic.baseDirectory; a trailing directory separator
		/// is added so the StartsWith containment checks compare whole directory names.
		/// </summary>
		public wHttpShare3(byte[] udpPacketSign, int port, string rootDirectory = null) {
			this.udpPacketSign = udpPacketSign;
			this.port = port;

			if (rootDirectory == null) {
				rootDirectory = wStatic.baseDirectory;
			}

			if (!rootDirectory.EndsWith(Path.DirectorySeparatorChar.ToString())) {
				rootDirectory += Path.DirectorySeparatorChar;
			}

			this.rootDirectory = rootDirectory;

			// httpServerAsync 와 httpShareUdp 를 강제로 재시작시키는 스레드 실행
			new Thread(new ThreadStart(() => {
				// Runs for as long as the process does, as a background thread. Every 3 seconds a
				// server that is missing or whose socket is null is replaced by a new one on the
				// same port, so a server whose socket is gone is started again.
				while (true) {
					if (httpServerAsync?.socket == null) {
						httpServerAsync = new wHttpServerAsync3(httpResponse);
						httpServerAsync.start(port);
					}

					if (httpShareUdp?.socket == null) {
						httpShareUdp = new wHttpShareUdp(udpPacketSign, rootDirectory);
						httpShareUdp.start(port);
					}

					Thread.Sleep(3000); // 3초에 한번 체크
				}
			})) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Returns the context of whichever request succeeds: first the local peers found by
		/// broadcast, then remoteScheme, remoteDomainSet and remotePathAndQuery. The context left
		/// by a failed local attempt is passed on to the remote request.
		/// </summary>
		public static async Task<wHttpClient.Context> httpRequestFile(byte[] udpPacketSign, int port, int broadcastTimeout, bool useFirstLocalOnly,
			string localPathAndQuery, long fileLength, string fileHash,
			string remoteScheme, wDomainSet remoteDomainSet, string remotePathAndQuery,
			wHttpClient.Context context = null, wHttpClient.Mode mode = wHttpClient.Mode.DotNetLibrary) {

			HashSet<string> domainSet = new HashSet<string>();
			// Broadcasting is skipped without a sign, a port or a positive timeout, or when the
			// path is over 512 characters; the call then goes straight to the remote request.
			if (udpPacketSign != null && port != 0 && broadcastTimeout > 0 && localPathAndQuery.Length <= 512) {
				try {
					using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
						socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
						socket.Bind(new IPEndPoint(IPAddress.Any, 0));
						SetHandleInformation(socket.Handle, HANDLE_FLAG_INHERIT, 0);

						// Find
						using (wPacket2 packet = new wPacket2(udpPacketSign, 3, (byte)PacketId.Find)) {
							// The Find payload is path, length and SHA-1 in this order. The UDP
							// listener reads them back in the same order, and its Found reply
							// repeats them.
							packet.writeStringUShortLength(localPathAndQuery);
							packet.writeLong(fileLength);
							packet.writeStringByteLength(fileHash); // Sha1

							byte[] sendBytes = packet.getBytes();

							// 이 디바이스의 모든 ipv4 주소의 브로드캐스팅 주소로 인터넷패킷을 전송
							List<IPAddress> broadcastAddressList = new List<IPAddress>();
							try {
								// Each interface that is up adds one broadcast address per IPv4
								// unicast address that has an IPv4 mask. A failure on one
								// interface skips only that interface.
								foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces()) {
									try {
										if (networkInterface.OperationalStatus != OperationalStatus.Up)
											continue;

										IPInterfaceProperties ipInterfaceProperties = networkInterface.GetIPProperties();

										if (ipInterfaceProperties.UnicastAddresses == null)
											continue;

										foreach (UnicastIPAddressInformation unicastIPAddressInformation in ipInterfaceProperties.UnicastAddresses) {
											if (unicastIPAddressInformation.Address != null && unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork &&
												unicastIPAddressInformation.IPv4Mask != null && unicastIPAddressInformation.IPv4Mask.AddressFamily == AddressFamily.InterNetwork) {

												IPAddress broadcastAddress = wStatic.getBroadcastAddress(unicastIPAddressInformation.Address, unicastIPAddressInformation.IPv4Mask);
												if (broadcastAddress != null) {
													broadcastAddressList.Add(broadcastAddress);
												}
											}
										}
									} catch (Exception) { }
								}
							} catch (Exception) { }

							if (broadcastAddressList.Count == 0) {
								socket.SendTo(sendBytes, new IPEndPoint(IPAddress.Broadcast, port));
							} else {
								foreach (IPAddress address in broadcastAddressList) {
									try {
										socket.SendTo(sendBytes, new IPEndPoint(address, port));
									} catch (Exception) { }
								}
							}
						}

						uint timer = wStatic.getTimer;
						byte[] recvBuffer = new byte[4096];
						EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
						while (true) {
							// Remaining time is recomputed on each pass from the same start, so
							// the whole wait stays within broadcastTimeout: with 500 and 120
							// elapsed, the next receive waits at most 380. A receive timeout
							// throws, is swallowed, and the next pass ends the loop.
							int remainMilliseconds = broadcastTimeout - (int)(wStatic.getTimer - timer);
							if (remainMilliseconds <= 0) {
								break;
							}

							try {
								socket.ReceiveTimeout = remainMilliseconds;
								int recvLength = socket.ReceiveFrom(recvBuffer, ref remoteEndPoint);
								if (recvLength > 0) {
									using (wPacket2 packet = wPacket2.createFromBytes2(udpPacketSign, recvBuffer, 0, recvLength)) {
										if (packet == null) {
											continue;
										}

										PacketId id = (PacketId)packet.id;

										// Found
										if (id == PacketId.Found && packet.version == 3) {
											string pathAndQuery = packet.readStringUShortLength();
											long length = packet.readLong();
											string hash = packet.readStringByteLength();

											// A reply must echo exactly the requested path, length
											// and hash, so replies about another file are dropped.
											if (localPathAndQuery != pathAndQuery || fileLength != length || fileHash != hash) {
												continue;
											}

											IPAddress ip = ((IPEndPoint)remoteEndPoint).Address;

											if (ip.AddressFamily != AddressFamily.InterNetwork) {
												continue;
											}

											// Hosts are stored as "ip:port" in a set, so several
											// replies from one host give one entry.
											domainSet.Add(string.Format("{0}:{1}", ip, port));
										}
									}
								}
							} catch (Exception) { }

							// With useFirstLocalOnly, waiting stops once any peer has answered
							// instead of running until the timeout.
							if (useFirstLocalOnly && domainSet.Count > 0) {
								break;
							}
						}
					}
				} catch (Exception e) {
					wStatic.log(e);
				}
			}

			if (domainSet.Count > 0) {
				// lastSuccessIndex = 0 makes the request start from the first entry of the array.
				wDomainSet localDomainSet = new wDomainSet(domainSet.ToArray()) {
					lastSuccessIndex = 0
				};
				// Local peers are always asked over plain http with the local path and query, and
				// only status 200 counts as success.
				context = await wHttpClient.request(Uri.UriSchemeHttp, localDomainSet, localPathAndQuery, statusCode => statusCode == HttpStatusCode.OK, context, mode);
				if (context != null && context.responseStatusCode == HttpStatusCode.OK) {
					return context;
				}
			}

			return await wHttpClient.request(remoteScheme, remoteDomainSet, remotePathAndQuery, statusCode => statusCode == HttpStatusCode.OK, context, mode);
		}

		/// <summary>
		/// Handles one HTTP request. It maps the URL path under rootDirectory, then answers 403,
		/// 404, 503, 410 or 500, or sets the whole file as the response body.
		/// </summary>
		private void httpResponse(wHttpServerAsync3.HttpContext context) {
			try {
				// GetFullPath resolves "..", so a path such as /../secret.txt ends outside
				// rootDirectory and fails the StartsWith check. The trailing separator added in
				// the constructor keeps a sibling directory such as root2 from passing.
				string fileName = Path.GetFullPath(rootDirectory + context.uri.LocalPath);

				if (!fileName.StartsWith(rootDirectory, StringComparison.OrdinalIgnoreCase)) {
					context.responseStatusCode = HttpStatusCode.Forbidden; // 403
					return;
				}

				if (!File.Exists(fileName)) {
					context.responseStatusCode = HttpStatusCode.NotFound; // 404
					return;
				}

				// FileShare.ReadWrite | FileShare.Delete lets the file be read while other
				// processes still write, rename or delete it.
				using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
					long length = fileStream.Length;
					if (length > fileSizeLimit) {
						context.responseStatusCode = HttpStatusCode.ServiceUnavailable; // 503
						return;
					}

					byte[] bytes = new byte[length];
					// A file cut short since its length was read has changed, and answers 410.
					if (fileStream.Read(bytes, 0, bytes.Length) != bytes.Length) {
						context.responseStatusCode = HttpStatusCode.Gone; // 410
						return;
					}

					string lengthString;
					// Optional query values let the requester insist on one version of the file. A
					// length that differs answers 410, and a value long.Parse can't read throws
					// and ends as 500.
					if (context.queryMap.TryGetValue("length", out lengthString)) {
						if (length != long.Parse(lengthString)) {
							context.responseStatusCode = HttpStatusCode.Gone; // 410
							return;
						}
					}

					string hashString;
					// The hash query is compared case-insensitively with wStatic.bytesToString of
					// the SHA-1 of the bytes just read, the same form the UDP listener caches.
					if (context.queryMap.TryGetValue("hash", out hashString)) {
						using (SHA1 sha1 = SHA1.Create()) {
							sha1.TransformFinalBlock(bytes, 0, bytes.Length);
							if (!wStatic.bytesToString(sha1.Hash).Equals(hashString, StringComparison.OrdinalIgnoreCase)) {
								context.responseStatusCode = HttpStatusCode.Gone; // 410
								return;
							}
						}
					}

					context.responseContentBytes = bytes;

					wStatic.log($"HttpShare has sent a file. '{context.connection.remoteEndPoint}' '{fileName}' '{wStatic.byteSizeToString(bytes.Length)}'");
				}
			} catch (Exception e) {
				wStatic.log(e);
				context.responseStatusCode = HttpStatusCode.InternalServerError; // 500
			}
		}

		/// <summary>
		/// Answers Find broadcasts on the shared port. It replies Found only when the named file
		/// under rootDirectory exists, fits fileSizeLimit and matches the asked length and hash.
		/// </summary>
		private class wHttpShareUdp : kSocketAsync {
			private byte[] packetSign;
			private string rootDirectory;

			// 캐쉬
			private Dictionary<string, Tuple<long, string>> fileNameToTimeHashMap; // fileName, time, hash

			public wHttpShareUdp(byte[] packetSign, string rootDirectory) : base() {
				this.packetSign = packetSign;
				this.rootDirectory = rootDirectory;

				fileNameToTimeHashMap = new Dictionary<string, Tuple<long, string>>();
			}

			public void start(int port) {
				beginReceiveFrom(port, 16, 65536);
			}

			public override void onSentTo(UdpContext context) {
			}

			/// <summary>
			/// Exceptions, including a wrong packet sign or a bad path, are swallowed, so a
			/// malformed datagram gets no reply.
			/// </summary>
			public override void onReceivedFrom(UdpContext context) {
				if (context.exception != null || context.bufferLegnth <= 0) {
					return;
				}

				try {
					using (wPacket2 packet = wPacket2.createFromBytes2(packetSign, context.buffer, 0, context.bufferLegnth)) {
						if (packet == null) {
							return;
						}

						PacketId id = (PacketId)packet.id;

						// Find
						if (id == PacketId.Find && packet.version == 3) {
							string pathAndQuery = packet.readStringUShortLength();
							long length = packet.readLong();
							string hash = packet.readStringByteLength(); // Sha1

							// Prefixing a host makes the path parse as an absolute URI, so
							// LocalPath yields the unescaped path without the query, as the HTTP
							// handler sees it.
							Uri uri = new Uri("http://none" + pathAndQuery);
							string fileName = Path.GetFullPath(rootDirectory + uri.LocalPath);

							// Same containment rule as httpResponse: a path that leaves
							// rootDirectory gets no reply.
							if (!fileName.StartsWith(rootDirectory, StringComparison.OrdinalIgnoreCase)) {
								return;
							}

							FileInfo fileInfo = new FileInfo(fileName);
							if (!fileInfo.Exists) {
								return;
							}

							if (fileInfo.Length > fileSizeLimit) {
								return;
							}

							// A negative length skips the size check, and a null hash skips the
							// hash check.
							if (length >= 0 && fileInfo.Length != length) {
								return;
							}

							if (hash != null) {
								bool isHashMatch;
								// XOR of the creation and last-write ticks stamps the file's
								// version. A cached hash is reused only while that stamp is
								// unchanged; otherwise the file is hashed again and the entry
								// replaced. Keys are lower-cased full paths, matching the
								// case-insensitive path checks.
								long time = fileInfo.CreationTimeUtc.Ticks ^ fileInfo.LastWriteTimeUtc.Ticks;
								// The lock also covers hashing, so concurrent Finds for uncached
								// files are hashed one at a time.
								lock (fileNameToTimeHashMap) {
									Tuple<long, string> timeHashTuple;
									if (fileNameToTimeHashMap.TryGetValue(fileName.ToLowerInvariant(), out timeHashTuple) && timeHashTuple.Item1 == time) // 시간 값이 일치하면 캐쉬된 해시값을 사용
									{
										isHashMatch = timeHashTuple.Item2.Equals(hash, StringComparison.OrdinalIgnoreCase);
									} else {
										using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
											byte[] bytes = new byte[fileStream.Length];
											fileStream.Read(bytes, 0, bytes.Length);
											using (SHA1 sha1 = SHA1.Create()) {
												sha1.TransformFinalBlock(bytes, 0, bytes.Length);
												String hashString = wStatic.bytesToString(sha1.Hash);
												fileNameToTimeHashMap[fileName.ToLowerInvariant()] = Tuple.Create(time, hashString);
												isHashMatch = hashString.Equals(hash, StringComparison.OrdinalIgnoreCase);
											}
										}
									}
								}

								if (!isHashMatch) {
									return;
								}
							}

							// The reply repeats the request's own path, length and hash, so the
							// requester's exact comparison matches. It is sent back to the
							// sender's endpoint.
							using (wPacket2 foundPacket = new wPacket2(packetSign, 3, (byte)PacketId.Found)) {
								foundPacket.writeStringUShortLength(pathAndQuery);
								foundPacket.writeLong(length);
								foundPacket.writeStringByteLength(hash);

								beginSendTo(context.remoteEndPoint, foundPacket.getBytes(), 0, -1, null);
							}
						}
					}
				} catch (Exception) { }
			}
		}

		/// <summary>
		/// Packet ids carried in the id byte of the version 3 packets: Find is the broadcast query
		/// and Found the answer.
		/// </summary>
		private enum PacketId : byte {
			None = 0,
			Find = 1,
			Found = 2,
		}
	}
}
