/*
 * Serves HTTP/1.1 and WebSocket traffic over the asynchronous socket base class, with one instance
 * per connection and a state machine held in socketStatus. onReceived runs the handler for the
 * current state against recvStream, repeating while each step succeeds and consumes bytes; any
 * false result closes the connection. A request moves from init through header parsing and
 * optional POST body collection to sendResponse. sendResponse calls the shared delegate and queues
 * the reply; onSent then runs determineClose, which resets the reused HttpContext for the next
 * request. After a WebSocket handshake the connection stays in the frame state, where
 * WebSocketPacket decodes and encodes frames and each data message goes to the same delegate.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Runtime;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Xml.Serialization;

#pragma warning disable 1591

namespace norveRio
{
    public class wHttpServerAsync3 : kSocketAsync
    {
        /// <summary>
        /// Holds one request and its response. A connection keeps a single instance and clear()
        /// resets it between requests, so data read from it is only valid during the delegate call.
        /// </summary>
        public class HttpContext
        {
            /// <summary>
            /// Shared by every context as the empty default for request and response content, so no
            /// array is allocated per request.
            /// </summary>
            public static byte[] emptyByteArray = new byte[0];

            public wHttpServerAsync3 connection;
            public object connectionContext;

            public Uri uri;
            public string method;
            public string urlQuery;
            public Dictionary<string, string> queryMap = new Dictionary<string, string>();

            public Dictionary<string, string> requestHeaderMap = new Dictionary<string, string>();
            /// <summary>
            /// Null until a POST with a valid Content-Length header is parsed;
            /// receiveRequestContent waits until this many bytes are buffered.
            /// </summary>
            public int? requestContentLength;
            public byte[] requestContentBytes = emptyByteArray;
            /// <summary>
            /// Decodes the whole body again on every read.
            /// </summary>
            public String requestContentStringUTF8
            {
                get
                {
                    return Encoding.UTF8.GetString(this.requestContentBytes);
                }
            }

            public Dictionary<string, string> responseHeaderMap = new Dictionary<string, string>();
            public HttpStatusCode responseStatusCode = HttpStatusCode.OK;
            public byte[] responseContentBytes = emptyByteArray;
            /// <summary>
            /// Write-only: replaces responseContentBytes with the UTF-8 encoding of the assigned
            /// string.
            /// </summary>
            public string responseContentStringUTF8
            {
                set
                {
                    this.responseContentBytes = Encoding.UTF8.GetBytes(value);
                }
            }
            /// <summary>
            /// Set by the delegate when responseContentBytes already holds deflate data;
            /// sendResponse then only adds the Content-Encoding header.
            /// </summary>
            public bool isResponseContentCompressed;
            /// <summary>
            /// Lets the delegate opt out of the automatic deflate step in sendResponse.
            /// </summary>
            public bool dontCompressResponseContent;

            public bool isWebSocket;
            public bool isWebSocketPayloadText;
            /// <summary>
            /// Holds the unmasked payload of the current WebSocket data frame only while the
            /// delegate runs; receiveWebSocket resets it and the length afterwards.
            /// </summary>
            public byte[] webSocketPayload;
            public ulong webSocketPayloadLength;
            public string webSocketPayloadString
            {
                get
                {
                    // Returns an empty string when no frame is being handled, for example when the
                    // delegate is called for an ordinary HTTP request.
                    if (this.webSocketPayload == null || this.webSocketPayloadLength == 0)
                    {
                        return "";
                    }
                    return Encoding.UTF8.GetString(this.webSocketPayload, 0, (int)this.webSocketPayloadLength);
                }
            }

            /// <summary>
            /// Resets every per-request field but keeps connection and connectionContext, and
            /// clears the dictionaries in place instead of replacing them.
            /// </summary>
            public void clear()
            {
                this.uri = null;

                this.method = null;
                this.urlQuery = null;
                this.queryMap.Clear();

                this.requestHeaderMap.Clear();
                this.requestContentLength = null;
                this.requestContentBytes = emptyByteArray;

                this.responseHeaderMap.Clear();
                this.responseStatusCode = HttpStatusCode.OK;
                this.responseContentBytes = emptyByteArray;
                this.isResponseContentCompressed = false;
                this.dontCompressResponseContent = false;

                this.isWebSocket = false;
                this.isWebSocketPayloadText = false;
                this.webSocketPayload = null;
                this.webSocketPayloadLength = 0;
            }
        }
        /// <summary>
        /// Called for each HTTP request except the WebSocket handshake, and for each WebSocket text
        /// or binary message; if it throws, the exception is logged and the connection closes.
        /// </summary>
        public delegate void HttpResponseDelegate(HttpContext context);
        public HttpResponseDelegate httpResponseDelegate;

        public wHttpServerAsync3(HttpResponseDelegate httpResponseDelegate)
        {
            this.httpResponseDelegate = httpResponseDelegate;
        }
        public HttpContext httpContext;

        /// <summary>
        /// Parsing stage of the connection; onReceived and onSent both dispatch on it.
        /// </summary>
        enum wHttpServerAsyncStatus
        {
            Init,
            ReceiveRequestHeader,
            ReceiveRequestContent,
            SendResponse,
            DetermineClose,
            ReceiveWebSocket,
        }
        wHttpServerAsyncStatus socketStatus;

        /// <summary>
        /// Listens on every IPv4 address; the factory gives each accepted connection its own
        /// instance that shares this delegate.
        /// </summary>
        public void start(int port)
        {
            this.beginAccept(new IPEndPoint(IPAddress.Any, port), delegate ()
            {
                return new wHttpServerAsync3(this.httpResponseDelegate);
            });
        }
        public void start(EndPoint ipEndPoint)
        {
            this.beginAccept(ipEndPoint, delegate ()
            {
                return new wHttpServerAsync3(this.httpResponseDelegate);
            });
        }

        /// <summary>
        /// Puts a new connection into Init so that its first received data creates its HttpContext;
        /// failed accepts are ignored.
        /// </summary>
        public override void onAccepted(Exception exception, kSocketAsync acceptedSocket)
        {
            if (exception != null) return;

            ((wHttpServerAsync3)acceptedSocket).socketStatus = wHttpServerAsyncStatus.Init;
        }
        /// <summary>
        /// Only DetermineClose acts here: once a response send completes, determineClose prepares
        /// the connection for the next request. Sends completing in other states, such as the 100
        /// Continue reply during ReceiveRequestContent, do nothing.
        /// </summary>
        public override void onSent(TcpContext context)
        {
            if (context.exception != null) return;

            try
            {
                switch (this.socketStatus)
                {
                    case wHttpServerAsyncStatus.DetermineClose:
                        {
                            this.determineClose();
                            break;
                        }
                    case wHttpServerAsyncStatus.ReceiveRequestContent:
                        {
                            break;
                        }
                    case wHttpServerAsyncStatus.SendResponse:
                        {
                            break;
                        }
                    case wHttpServerAsyncStatus.ReceiveWebSocket:
                        {
                            break;
                        }
                }
            }
            catch (Exception exception)
            {
                wStatic.log(exception);
                this.close(false);
            }
        }
        public override void onReceived(Exception exception, SocketError socketError)
        {
            if (exception != null) return;

            bool result = false;
            try
            {
                // Repeats the current state's handler while it succeeds and has shortened
                // recvStream. For example, two WebSocket frames arriving together are both
                // handled: the first pass removes the first frame and the second pass parses the
                // next. In DetermineClose a pass consumes nothing, so further requests wait for
                // determineClose.
                for (long recvStreamLengthBeforeParse;;)
                {
                    recvStreamLengthBeforeParse = this.recvStream.Length;
                    switch (this.socketStatus)
                    {
                        case wHttpServerAsyncStatus.Init:
                            {
                                result = this.init();
                                break;
                            }
                        case wHttpServerAsyncStatus.ReceiveRequestHeader:
                            {
                                result = this.receiveRequestHeader();
                                break;
                            }
                        case wHttpServerAsyncStatus.ReceiveRequestContent:
                            {
                                result = this.receiveRequestContent();
                                break;
                            }
                        case wHttpServerAsyncStatus.SendResponse:
                            {
                                result = this.sendResponse();
                                break;
                            }
                        case wHttpServerAsyncStatus.DetermineClose:
                            {
                                result = true;
                                break;
                            }
                        case wHttpServerAsyncStatus.ReceiveWebSocket:
                            {
                                result = this.receiveWebSocket();
                                break;
                            }
                    }
                    // Stops when a step fails, or when it consumed nothing and therefore needs
                    // more data.
                    if (!(result && this.recvStream.Length != recvStreamLengthBeforeParse)) break;
                }
            }
            catch (Exception exception_)
            {
                wStatic.log(exception_);
                result = false;
            }

            // A false result from any state, including malformed input or an oversized header,
            // closes the connection.
            if (!result)
            {
                this.close(false);
            }
        }

        /// <summary>
        /// Prepares the context for a new request, creating it on first use and clearing it
        /// afterwards. It then immediately tries to parse a header already in recvStream, which is
        /// how pipelined requests are picked up after determineClose.
        /// </summary>
        public bool init()
        {
            if (this.httpContext == null)
            {
                this.httpContext = new HttpContext()
                {
                    connection = this
                };
            }
            else
            {
                this.httpContext.clear();
            }
            this.socketStatus = wHttpServerAsyncStatus.ReceiveRequestHeader;

            return this.receiveRequestHeader();
        }

        /// <summary>
        /// Returns true to wait for more data or after a request was answered, and false to close.
        /// </summary>
        public bool receiveRequestHeader()
        {
            string requestHeaderString = null;
            {
                this.recvStream.Position = 0;
                // Only the first recvBufferSize bytes are searched, which caps the request header
                // at the buffer size.
                int readSize = this.recvStream.Read(this.recvBuffer, 0, this.recvBufferSize);

                // Looks for the blank line (CR LF CR LF) that ends the header; the bound i <=
                // readSize - 4 keeps the four-byte comparison inside the bytes read.
                for (int i = 0; i <= readSize - 4; i++)
                {
                    if (this.recvBuffer[i] == '\r' && this.recvBuffer[i + 1] == '\n' && this.recvBuffer[i + 2] == '\r' && this.recvBuffer[i + 3] == '\n')
                    {
                        requestHeaderString = Encoding.UTF8.GetString(this.recvBuffer, 0, i);
                        // Position is moved past the blank line before pullMemoryStream. Later
                        // steps read the body from position 0, so they rely on this call leaving
                        // only the bytes after the header.
                        this.recvStream.Position = i + 4;
                        wStatic.pullMemoryStream(this.recvStream);
                        break;
                    }
                }
            }
            // With no terminator yet, this waits while the buffer still has room. Once recvStream
            // holds recvBufferSize bytes without one, the header can never fit, so it returns
            // false. Example: with a 4096-byte buffer, 4000 bytes waits and 4096 bytes closes.
            if (requestHeaderString == null) return this.recvStream.Length < this.recvBufferSize;

            bool isFirstLine = true;
            // The header is decoded as UTF-8, and empty pieces from the CR/LF split are dropped.
            foreach (string line in requestHeaderString.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (isFirstLine)
                {
                    isFirstLine = false;
                    // The request line must be exactly three space-separated parts (method,
                    // target, version); the version itself is not checked.
                    string[] splittedLine = line.Split(' ');
                    if (splittedLine.Length != 3) return false;
                    this.httpContext.method = splittedLine[0];
                    this.httpContext.urlQuery = splittedLine[1];
                    continue;
                }
                int colonIndex = line.IndexOf(':');
                if (colonIndex == -1) return false;
                // Names are trimmed and lowercased so later lookups use lowercase keys; a repeated
                // header keeps only its last value.
                string fieldName = line.Substring(0, colonIndex).Trim().ToLowerInvariant();
                string fieldValue = line.Substring(colonIndex + 1).Trim();
                this.httpContext.requestHeaderMap[fieldName] = fieldValue;
            }
            string hostPortString;
            // Without a Host header a placeholder host is used, so the Uri can still be built from
            // the target.
            if (!this.httpContext.requestHeaderMap.TryGetValue("host", out hostPortString)) hostPortString = "none";

            // If the combined string is not a valid URI, the Uri constructor throws and onReceived
            // closes the connection.
            this.httpContext.uri = new Uri("http://" + hostPortString + httpContext.urlQuery);

            if (this.httpContext.uri.Query.Length > 0)
            {
                // Skips the leading '?' and keeps only pairs with exactly one '=', so
                // '?a=1&b&c=2=3' stores only a=1. Keys and values are URL-decoded, and a repeated
                // key keeps its last value.
                foreach (string pair in this.httpContext.uri.Query.Substring(1).Split('&'))
                {
                    string[] splittedPair = pair.Split('=');
                    if (splittedPair.Length == 2)
                    {
                        string key = HttpUtility.UrlDecode(splittedPair[0].Trim());
                        string value = HttpUtility.UrlDecode(splittedPair[1].Trim());
                        this.httpContext.queryMap[key] = value;
                    }
                }
            }

            {
                string connectionString;
                string upgradeString;
                // An upgrade needs Upgrade among the comma-separated Connection tokens (so
                // 'keep-alive, Upgrade' matches) and an Upgrade header equal to WebSocket, both
                // compared ignoring case.
                if (
                    this.httpContext.requestHeaderMap.TryGetValue("connection", out connectionString) &&
                    connectionString.Split(',').Any(token => token.Trim().Equals("Upgrade", StringComparison.InvariantCultureIgnoreCase)) &&
                    this.httpContext.requestHeaderMap.TryGetValue("upgrade", out upgradeString) &&
                    upgradeString.Equals("WebSocket", StringComparison.InvariantCultureIgnoreCase)
                    )
                {
                    this.httpContext.isWebSocket = true;
                }
            }

            // Only GET and POST are served; any other method closes the connection.
            switch (this.httpContext.method)
            {
                case "GET":
                    {
                        this.socketStatus = wHttpServerAsyncStatus.SendResponse;

                        return this.sendResponse();
                    }
                case "POST":
                    {
                        string contentLengthString;
                        long contentLength;
                        // The body length must be present and fit an int, because it sizes a byte
                        // array; a POST without Content-Length closes the connection.
                        if (
                            !this.httpContext.requestHeaderMap.TryGetValue("content-length", out contentLengthString) ||
                            !long.TryParse(contentLengthString, out contentLength) ||
                            contentLength < 0 || contentLength > int.MaxValue
                            )
                        {
                            return false;
                        }

                        string expectString;
                        if (
                            this.httpContext.requestHeaderMap.TryGetValue("expect", out expectString) &&
                            expectString.Equals("100-continue", StringComparison.InvariantCultureIgnoreCase)
                            )
                        {
                            // Tells the client to go on sending the body; this send completes in
                            // ReceiveRequestContent, where onSent does nothing.
                            this.beginSend(Encoding.UTF8.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                        }

                        this.httpContext.requestContentLength = (int)contentLength;
                        this.socketStatus = wHttpServerAsyncStatus.ReceiveRequestContent;

                        return this.receiveRequestContent();
                    }
                default: return false;
            }
        }
        /// <summary>
        /// The lifted int? comparison waits until the whole body is buffered; any bytes beyond it
        /// stay in recvStream for the next request.
        /// </summary>
        public bool receiveRequestContent()
        {
            if (this.recvStream.Length < this.httpContext.requestContentLength)
            {
                return true;
            }
            {
                this.recvStream.Position = 0;
                this.httpContext.requestContentBytes = new byte[this.httpContext.requestContentLength.Value];
                this.recvStream.Read(this.httpContext.requestContentBytes, 0, this.httpContext.requestContentLength.Value);
                wStatic.pullMemoryStream(this.recvStream);
            }
            this.socketStatus = wHttpServerAsyncStatus.SendResponse;

            return this.sendResponse();
        }
        /// <summary>
        /// Builds and queues the response, then moves to the next state. It returns false only when
        /// the handshake key is missing or the delegate throws.
        /// </summary>
        public bool sendResponse()
        {
            if (this.httpContext.isWebSocket)
            {
                string webSocketKeyString;
                // A handshake without Sec-WebSocket-Key is refused by closing the connection.
                if (!this.httpContext.requestHeaderMap.TryGetValue("sec-websocket-key", out webSocketKeyString))
                {
                    return false;
                }

                // The accept value is Base64 of SHA-1 over the client key plus this fixed GUID, as
                // the WebSocket protocol defines; clients check it before switching. The delegate
                // is not called for the handshake itself.
                const string magicString = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
                string responseKeyString = webSocketKeyString + magicString;
                using (SHA1 sha1 = SHA1.Create())
                {
                    this.httpContext.responseStatusCode = HttpStatusCode.SwitchingProtocols;
                    this.httpContext.responseHeaderMap["Connection"] = "Upgrade";
                    this.httpContext.responseHeaderMap["Sec-WebSocket-Accept"] = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(responseKeyString)));
                    this.httpContext.responseHeaderMap["Upgrade"] = "WebSocket";
                }
            }
            else
            {
                if (this.httpResponseDelegate != null)
                {
                    try
                    {
                        this.httpResponseDelegate(this.httpContext);
                    }
                    catch (Exception exception)
                    {
                        wStatic.log(exception);
                        return false;
                    }
                }
            }

            // Content-Encoding is added with Add, so the delegate must not put that exact key into
            // responseHeaderMap itself; a duplicate would throw and close the connection.
            if (this.httpContext.isResponseContentCompressed)
            {
                this.httpContext.responseHeaderMap.Add("Content-Encoding", "deflate");
            }
            else if (
                !this.httpContext.dontCompressResponseContent &&
                this.httpContext.responseContentBytes != null && this.httpContext.responseContentBytes.Length != 0 &&
                this.httpContext.requestHeaderMap.TryGetValue("accept-encoding", out string acceptEncodingString) &&
                acceptEncodingString.IndexOf("deflate") != -1
                )
            {
                // Reached only for a non-empty body that was not opted out, when the request's
                // Accept-Encoding value contains the text deflate.
                using (MemoryStream compressedMemoryStream = new MemoryStream())
                {
                    using (DeflateStream deflateStream = new DeflateStream(compressedMemoryStream, CompressionMode.Compress))
                    {
                        deflateStream.Write(this.httpContext.responseContentBytes, 0, this.httpContext.responseContentBytes.Length);
                    }
                    // ToArray runs after the DeflateStream is disposed, because disposal writes
                    // the final compressed block into the memory stream.
                    this.httpContext.responseContentBytes = compressedMemoryStream.ToArray();
                    this.httpContext.responseHeaderMap.Add("Content-Encoding", "deflate");
                }
            }

            // The state is set before sending so that onSent sees DetermineClose or
            // ReceiveWebSocket when the send completes.
            this.socketStatus = this.httpContext.isWebSocket ? wHttpServerAsyncStatus.ReceiveWebSocket : wHttpServerAsyncStatus.DetermineClose;

            StringBuilder responseStringBuilder = new StringBuilder();
            {
                // The reason phrase is the enum name, so 101 gives 'HTTP/1.1 101
                // SwitchingProtocols' and 200 gives 'HTTP/1.1 200 OK'.
                responseStringBuilder.Append(string.Format("HTTP/1.1 {0} {1}\r\n", (int)this.httpContext.responseStatusCode, this.httpContext.responseStatusCode));

                foreach (KeyValuePair<string, string> pair in this.httpContext.responseHeaderMap)
                {
                    responseStringBuilder.Append(pair.Key + ": " + pair.Value + "\r\n");
                }

                // Content-Length comes from the final, possibly compressed, body unless the
                // delegate set it. The check matches only this exact capitalisation, since the map
                // uses the default case-sensitive comparer.
                if (!this.httpContext.responseHeaderMap.ContainsKey("Content-Length"))
                {
                    responseStringBuilder.Append(string.Format("Content-Length: {0}\r\n", this.httpContext.responseContentBytes == null ? 0 : this.httpContext.responseContentBytes.Length));
                }

                responseStringBuilder.Append("\r\n");
            }
            string responseString = responseStringBuilder.ToString();
            // Header and body go out as separate sends, and an empty body such as the 101
            // handshake's is not sent at all.
            this.beginSend(Encoding.UTF8.GetBytes(responseString));
            if (this.httpContext.responseContentBytes != null && this.httpContext.responseContentBytes.Length != 0)
            {
                this.beginSend(this.httpContext.responseContentBytes, 0, this.httpContext.responseContentBytes.Length);
            }

            return true;
        }

        /// <summary>
        /// Runs from onSent after a response; WebSocket connections return here at once and stay in
        /// ReceiveWebSocket.
        /// </summary>
        public void determineClose()
        {
            if (this.httpContext.isWebSocket) return;

            // Matches only a Connection value that is exactly 'close' ignoring case, unlike the
            // token split used for Upgrade.
            if (
                this.httpContext.requestHeaderMap.TryGetValue("connection", out string connectionString) &&
                connectionString.Equals("close", StringComparison.OrdinalIgnoreCase)
                )
            {
                // After postShutdownSend, init still runs, so the context is reset and any
                // buffered bytes are still parsed.
                this.postShutdownSend();
            }
            if (!this.init()) this.close(false);
        }

        /// <summary>
        /// Decodes one frame from recvStream. It returns true to wait for more data or after a text
        /// or binary message, and false to close.
        /// </summary>
        public bool receiveWebSocket()
        {
            // Reads from the stream's current position, unlike the header parser, which first
            // resets it to 0.
            int readSize = this.recvStream.Read(this.recvBuffer, 0, this.recvBufferSize);
            if (readSize == 0)
            {
                return true;
            }

            // The packet works on recvBuffer in place, so unmasking below changes that buffer and
            // not recvStream.
            WebSocketPacket packet = new WebSocketPacket(this.recvBuffer, (uint)readSize);

            // An incomplete frame waits for more bytes unless the buffer is already full; in that
            // case the frame can never fit and the connection closes.
            if (!packet.isByteSizeValid())
            {
                return readSize < this.recvBufferSize;
            }

            // Fragmented messages are not assembled; a frame without FIN closes the connection.
            if (!packet.getFinalFlag())
            {
                return false;
            }

            // Client frames carry a mask; XOR with the same key restores the payload.
            if (packet.getMaskFlag()) packet.maskPayload(packet.getMaskingKey());

            bool isSatisfied = false;
            switch (packet.getOpcode())
            {
                // Continuation frames close the connection, since no fragmented message is ever
                // being collected.
                case 0x0:
                    return false;
                // Text (0x1) and binary (0x2) frames go to the delegate, which reads them through
                // the context and can reply with sendWebSocket.
                case 0x1:
                case 0x2:
                    this.httpContext.isWebSocketPayloadText = packet.getOpcode() == 0x1;
                    this.httpContext.webSocketPayload = packet.getPayload();
                    this.httpContext.webSocketPayloadLength = packet.getPayloadLength();

                    if (this.httpResponseDelegate != null)
                    {
                        try
                        {
                            this.httpResponseDelegate(this.httpContext);
                        }
                        catch (Exception exception)
                        {
                            wStatic.log(exception);
                            return false;
                        }
                    }
                    // Cleared so that webSocketPayloadString returns an empty string outside a
                    // frame, and the payload array is no longer referenced.
                    this.httpContext.webSocketPayload = null;
                    this.httpContext.webSocketPayloadLength = 0;

                    isSatisfied = true;

                    // Jumps to the close-frame case only to share the code that removes the frame
                    // from recvStream; isSatisfied keeps the result true.
                    goto case 0x8;
                case 0x3:
                    return false;
                case 0x4:
                    return false;
                case 0x5:
                    return false;
                case 0x6:
                    return false;
                case 0x7:
                    return false;
                case 0x8:
                    // The frame is taken to start at position 0, so its total size is where the
                    // next one begins; a masked 5-byte text frame, for example, is 2+4+5 = 11
                    // bytes. A close frame (0x8) reaching here directly returns false and closes
                    // the connection.
                    this.recvStream.Position = (long)packet.getSize();
                    wStatic.pullMemoryStream(this.recvStream);
                    return isSatisfied;
                // Ping (0x9) and pong (0xA) are not answered; like the reserved opcodes, they
                // close the connection.
                case 0x9:
                    return false;
                case 0xA:
                    return false;
                case 0xB:
                    return false;
                case 0xC:
                    return false;
                case 0xD:
                    return false;
                case 0xE:
                    return false;
                case 0xF:
                    return false;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Sends one final, unmasked frame, since server-to-client frames carry no mask. A frame
        /// whose total size exceeds uint.MaxValue is not sent, with no error.
        /// </summary>
        public void sendWebSocket(byte[] buffer, int bufferLength, bool isText)
        {
            bool maskFlag = false;
            // For example, 5 payload bytes give 2+5 = 7, 200 give 2+2+200 = 204, and 70000 give
            // 2+8+70000 = 70010.
            ulong size = WebSocketPacket.getSize(maskFlag, (ulong)bufferLength);
            if (size > uint.MaxValue)
            {
                return;
            }
            byte[] bytes = new byte[size];
            WebSocketPacket packet = new WebSocketPacket(bytes, (uint)size);
            packet.set(isText, maskFlag, buffer, (ulong)bufferLength);

            this.beginSend(bytes);
        }
        public void sendWebSocket(string str)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(str);
            this.sendWebSocket(buffer, buffer.Length, true);
        }

        /// <summary>
        /// Reads and writes WebSocket frame fields directly in a byte array, with byteSize as the
        /// count of valid bytes. The header length depends on the length code in byte 1 and on the
        /// mask bit.
        /// </summary>
        public class WebSocketPacket
        {
            public byte[] bytes;
            public uint byteSize;

            public WebSocketPacket()
            {
                this.clear();
            }
            public WebSocketPacket(byte[] bytes, uint byteSize)
            {
                this.bytes = bytes;
                this.byteSize = byteSize;
            }
            public void clear()
            {
                this.bytes = null;
                this.byteSize = 0;
            }

            /// <summary>
            /// Total frame size: 2 fixed bytes, plus 0, 2 or 8 extended length bytes, plus 4 key
            /// bytes if masked, plus the payload.
            /// </summary>
            public ulong getSize()
            {
                return (uint)(2 + this.getExtenedPayloadLengthSize() + (this.getMaskFlag() ? 4 : 0)) + this.getPayloadLength();
            }
            /// <summary>
            /// Same computation from the values about to be written, used to size the buffer before
            /// encoding.
            /// </summary>
            public static ulong getSize(bool maskFlag, ulong payloadLength)
            {
                return (uint)(2 + (payloadLength < 126 ? 0 : payloadLength < 65536 ? 2 : 8) + (maskFlag ? 4 : 0)) + payloadLength;
            }
            /// <summary>
            /// True once byteSize covers the whole frame; the byteSize &gt;= 2 test comes first, so
            /// byte 1 is only read when it is present.
            /// </summary>
            public bool isByteSizeValid()
            {
                return this.byteSize >= 2 && this.byteSize >= (uint)(2 + this.getExtenedPayloadLengthSize() + (this.getMaskFlag() ? 4 : 0)) + this.getPayloadLength();
            }
            /// <summary>
            /// The mask flag and length code must be written before the payload is copied, because
            /// getPayloadOffset reads both to find where the payload starts.
            /// </summary>
            public void set(bool isText, bool maskFlag, byte[] payload, ulong payloadLength)
            {
                int i;
                // Zeroing first matters because each setter below changes only its own bits and
                // keeps the rest of the byte.
                for (i = 0; i < this.byteSize; i++) this.bytes[i] = 0;

                this.setFinalFlag(true);
                this.setOpcode((byte)(isText ? 0x1 : 0x2));
                this.setMaskFlag(maskFlag);

                this.setPayload(payload, payloadLength);
                if (maskFlag)
                {
                    uint maskingKey = new wRandom((int)wStatic.getTimer).nextUInt();
                    this.setMaskingKey(maskingKey);
                    this.maskPayload(maskingKey);
                }
            }

            /// <summary>
            /// FIN is bit 7 of byte 0.
            /// </summary>
            public bool getFinalFlag()
            {
                return (this.bytes[0] & 0x80) != 0;
            }
            public void setFinalFlag(bool value)
            {
                this.bytes[0] = (byte)((this.bytes[0] & ~0x80) | ((value ? 1 : 0) << 7));
            }
            /// <summary>
            /// The opcode is the low 4 bits of byte 0.
            /// </summary>
            public byte getOpcode()
            {
                return (byte)(this.bytes[0] & 0xF);
            }
            public void setOpcode(byte value)
            {
                this.bytes[0] = (byte)((this.bytes[0] & ~0xF) | ((value & 0xF) << 0));
            }
            /// <summary>
            /// MASK is bit 7 of byte 1.
            /// </summary>
            public bool getMaskFlag()
            {
                return (this.bytes[1] & 0x80) != 0;
            }
            public void setMaskFlag(bool value)
            {
                this.bytes[1] = (byte)((this.bytes[1] & ~0x80) | ((value ? 1 : 0) << 7));
            }

            /// <summary>
            /// The low 7 bits of byte 1 hold the length directly, or 126 for a 16-bit big-endian
            /// length in bytes 2–3, or 127 for a 64-bit one in bytes 2–9. The ushort cast keeps
            /// 16-bit lengths above 32767 positive.
            /// </summary>
            public ulong getPayloadLength()
            {
                ulong payloadLength = (ulong)(this.bytes[1] & 0x7F);
                switch (payloadLength)
                {
                    case 126: return (ulong)(ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(this.bytes, 2));
                    case 127: return (ulong)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(this.bytes, 2));
                    default: return payloadLength;
                }
            }
            /// <summary>
            /// Example: 300 sets the length code to 126 and bytes 2–3 to 0x01 0x2C. The short cast
            /// keeps the low 16 bits, so values from 32768 to 65535 still encode correctly.
            /// </summary>
            public void setPayloadLength(ulong value)
            {
                if (value < 126)
                {
                    this.bytes[1] = (byte)((this.bytes[1] & ~0x7F) | ((int)value & 0x7F));
                }
                else if (value < 65536)
                {
                    this.bytes[1] = (byte)((this.bytes[1] & ~0x7F) | 126);
                    byte[] bytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)value));
                    this.bytes[2] = bytes[0];
                    this.bytes[3] = bytes[1];
                }
                else
                {
                    this.bytes[1] = (byte)((this.bytes[1] & ~0x7F) | 127);
                    byte[] bytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((long)value));
                    for (int i = 0; i < 8; i++) this.bytes[2 + i] = bytes[i];
                }
            }
            /// <summary>
            /// Number of extended length bytes after byte 1, derived from the length code.
            /// </summary>
            public byte getExtenedPayloadLengthSize()
            {
                switch (this.bytes[1] & 0x7F)
                {
                    case 126: return 2;
                    case 127: return 8;
                    default: return 0;
                }
            }
            /// <summary>
            /// Returns uint.MaxValue when unmasked, which ToString shows as 0xFFFFFFFF; otherwise
            /// reads the big-endian key that follows the extended length.
            /// </summary>
            public uint getMaskingKey()
            {
                if (!this.getMaskFlag()) return uint.MaxValue;
                int offset = 2 + this.getExtenedPayloadLengthSize();
                return (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(this.bytes, offset));
            }
            public void setMaskingKey(uint value)
            {
                int offset = 2 + this.getExtenedPayloadLengthSize();
                byte[] bytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)value));
                for (int i = 0; i < 4; i++) this.bytes[offset + i] = bytes[i];
            }

            /// <summary>
            /// Example: a masked frame with a 300-byte payload has its payload at 2+2+4 = 8.
            /// </summary>
            public uint getPayloadOffset()
            {
                return (uint)(2 + this.getExtenedPayloadLengthSize() + (this.getMaskFlag() ? 4 : 0));
            }
            /// <summary>
            /// Copies into a new array, so the result stays valid after recvBuffer is reused.
            /// </summary>
            public byte[] getPayload()
            {
                uint payloadOffset = this.getPayloadOffset();
                ulong payloadLength = this.getPayloadLength();
                byte[] payload = new byte[payloadLength];
                for (ulong i = 0; i < payloadLength; i++)
                {
                    payload[i] = this.bytes[payloadOffset + i];
                }
                return payload;
            }
            public void setPayload(byte[] payload, ulong payloadLength)
            {
                this.setPayloadLength(payloadLength);
                uint payloadOffset = this.getPayloadOffset();
                for (ulong i = 0; i < payloadLength; i++)
                {
                    this.bytes[payloadOffset + i] = payload[i];
                }
            }
            /// <summary>
            /// Converts the key back to network order so keyBytes[0] is the first key byte on the
            /// wire, then XORs payload byte i with key byte i mod 4. Applying it twice restores the
            /// data, so it serves for both masking and unmasking.
            /// </summary>
            public void maskPayload(uint key)
            {
                key = (uint)IPAddress.HostToNetworkOrder((int)key);
                byte[] keyBytes = BitConverter.GetBytes(key);
                uint payloadOffset = this.getPayloadOffset();
                ulong payloadLength = this.getPayloadLength();
                for (ulong i = 0; i < payloadLength; i++)
                {
                    this.bytes[payloadOffset + i] ^= keyBytes[i % 4];
                }
            }

            /// <summary>
            /// Describes the header fields for logging; the payload itself is not printed.
            /// </summary>
            public override String ToString()
            {
                return string.Format("Final={0}, Opcode=0x{1:X2}, Mask={2}, PayloadLength={3}, MaskingKey=0x{4:X8}, Payload=...", this.getFinalFlag() ? 1 : 0, this.getOpcode(), this.getMaskFlag() ? 1 : 0, this.getPayloadLength(), this.getMaskingKey());
            }
        }
    }
}
