/*
 * Sends HTTP requests in one of two ways and records the outcome in a shared, mutable Context. The
 * first way goes through HttpClient (requestD). The second writes an HTTP/1.1 exchange by hand
 * over a TcpClient (requestW). The domain-set overload builds one URL per domain and passes each
 * to the URL overload, which clears the previous response, dispatches by Mode and then runs
 * completeCallback. Both transports catch their own exceptions and clear the response, so a
 * failure shows as a zero status code and null content, not as a throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;

namespace norveRio
{
    public class wHttpClient
    {
        /// <summary>
        /// DotNetLibrary routes the request to requestD. norveRio routes it to requestW, which runs
        /// synchronously, so the URL overload wraps it in Task.Run.
        /// </summary>
        public enum Mode
        {
            DotNetLibrary,
            norveRio,
        }

        /// <summary>
        /// Holds the caller's request settings and the results of one call. Results from requestD
        /// land in the D-suffixed fields and results from requestW in the W-suffixed ones, so only
        /// one header set is filled per call. The same instance is reused across domains and across
        /// followed redirects.
        /// </summary>
        public class Context
        {
            public string requestMethod;
            public string requestUrl;
            /// <summary>
            /// Milliseconds: 30 * 60 * 1000 = 1,800,000, which is 30 minutes. requestD ignores it
            /// when progress reporting is on. In requestW it bounds each single socket read, not
            /// the whole request.
            /// </summary>
            public int requestTimeout = 30 * 60 * 1000;
            public string requestUserAgent;
            public Dictionary<string, string> requestHeaderMap;
            public object requestContent;
            public string requestContentType;
            /// <summary>
            /// Only requestD uses this. Null leaves HttpClient's default Expect: 100-continue
            /// behaviour in place.
            /// </summary>
            public bool? requestExpectContinue;
            /// <summary>
            /// requestD turns cookie handling off when this is null. requestW never reads this
            /// field or networkCredential.
            /// </summary>
            public CookieContainer cookieContainer;
            public NetworkCredential networkCredential;
            public bool autoDecompression = true;
            public bool autoRedirect = true;
            public string downloadFileName;
            public bool passDownloadFileIfExists = false;
            /// <summary>
            /// Progress is on only when this is non-zero and progressCallback is set. In requestD
            /// it is also how long each wait for the copy lasts between callbacks.
            /// </summary>
            public int progressCallbackInterval;
            /// <summary>
            /// Arguments are the context, the bytes received so far and the total length, or null
            /// when that is unknown. Returning false aborts the transfer.
            /// </summary>
            public Func<Context, long, long?, bool> progressCallback;
            public Action<Context> completeCallback;
            public object arg;

            public HttpStatusCode responseStatusCode;
            public HttpContentHeaders responseContentHeaderMapD;
            public HttpResponseHeaders responseHeaderMapD;
            public Dictionary<string, string> responseHeaderMapW;
            public byte[] responseContentBytes;
            /// <summary>
            /// Decodes the bytes again as UTF-8 on every read. It is null when there is no content.
            /// </summary>
            public string responseContentStringUTF8 { get { return getResponseContentAsString(); } }

            /// <summary>
            /// Puts every request field back to its initial value, including the 30-minute timeout
            /// and autoDecompression and autoRedirect set to true.
            /// </summary>
            public void clearRequest()
            {
                requestMethod = default(string);
                requestUrl = default(string);
                requestTimeout = 30 * 60 * 1000;
                requestUserAgent = default(string);
                requestHeaderMap = default(Dictionary<string, string>);
                requestContent = default(object);
                requestContentType = default(string);
                requestExpectContinue = default(bool?);
                cookieContainer = default(CookieContainer);
                autoDecompression = true;
                autoRedirect = true;
                downloadFileName = default(string);
                passDownloadFileIfExists = default(bool);
                progressCallbackInterval = default(int);
                progressCallback = default(Func<Context, long, long?, bool>);
                completeCallback = default(Action<Context>);
                arg = default(object);
            }

            /// <summary>
            /// Called before each request, after a failure and after an aborted transfer. Callers
            /// therefore see a zero status code and null content whenever no complete response was
            /// stored.
            /// </summary>
            public void clearResponse()
            {
                responseStatusCode = default(HttpStatusCode);
                responseContentHeaderMapD = default(HttpContentHeaders);
                responseHeaderMapD = default(HttpResponseHeaders);
                responseHeaderMapW = default(Dictionary<string, string>);
                responseContentBytes = default(byte[]);
            }

            /// <summary>
            /// Creates the map on first use. Adding the same key again overwrites the earlier
            /// value, so each header name carries one value.
            /// </summary>
            public void addRequestHeader(string key, string value)
            {
                if (requestHeaderMap == null) requestHeaderMap = new Dictionary<string, string>();
                requestHeaderMap[key] = value;
            }

            /// <summary>
            /// Returns null when there is no content. Without an encoding the bytes are read as
            /// UTF-8.
            /// </summary>
            public string getResponseContentAsString(Encoding encoding = null)
            {
                if (responseContentBytes == null) { return default(string); }
                return (encoding ?? Encoding.UTF8).GetString(responseContentBytes);
            }

            /// <summary>
            /// Returns only the first value of the header. It returns null when requestD stored no
            /// headers or the name is absent. Content headers such as Content-Type sit in
            /// responseContentHeaderMapD, not here.
            /// </summary>
            public string tryGetResponseHeaderD(string key)
            {
                if (responseHeaderMapD == null) { return default(string); }
                IEnumerable<string> values; responseHeaderMapD.TryGetValues(key, out values);
                if (values == null) { return default(string); }
                string[] array = values.ToArray();
                return array.Length == 0 ? default(string) : array[0];
            }

            /// <summary>
            /// requestW stores header names in lower case and the dictionary compares keys exactly,
            /// so the key must be lower case: "location" matches, "Location" does not.
            /// </summary>
            public string tryGetResponseHeaderW(string key)
            {
                if (responseHeaderMapW == null) { return default(string); }
                string value; responseHeaderMapW.TryGetValue(key, out value);
                return value;
            }
        }

        protected const uint HANDLE_FLAG_INHERIT = 1, HANDLE_FLAG_PROTECT_FROM_CLOSE = 2;
        /// <summary>
        /// requestW calls this with mask HANDLE_FLAG_INHERIT and flags 0, which clears the inherit
        /// flag so child processes do not inherit the socket handle. It needs kernel32, so only
        /// Windows.
        /// </summary>
        [DllImport("kernel32.dll")] protected static extern bool SetHandleInformation(IntPtr hObject, uint dwMask, uint dwFlags);
        public static async Task<Context> request(string scheme, wDomainSet domainSet, string pathAndQuery, Func<HttpStatusCode, bool> successStatusCodeCondition = null, Context context = null, Mode mode = Mode.DotNetLibrary)
        {
            if (context == null) context = new Context();
            if (domainSet != null)
            {
                await domainSet.forAnyDomain(async domain =>
                {
                    string url = scheme + "://" + domain + pathAndQuery;
                    var completeCallback = context.completeCallback;
                    // completeCallback is detached during the inner call so that it runs once per
                    // domain here, after success has been decided, instead of inside the URL
                    // overload.
                    context.completeCallback = null;
                    await request(url, context, mode);
                    context.completeCallback = completeCallback;
                    // Without a condition only 200 OK counts as success. The result is what the
                    // lambda returns to domainSet.forAnyDomain.
                    bool isSuccess = successStatusCodeCondition == null ? context.responseStatusCode == HttpStatusCode.OK : successStatusCodeCondition(context.responseStatusCode);
                    if (completeCallback != null) completeCallback(context);
                    return isSuccess;
                });
            }
            return context;
        }

        public static async Task<Context> request(string url, Context context = null, Mode mode = Mode.DotNetLibrary)
        {
            // Only the response is cleared; request fields survive, so one context can be sent
            // again.
            if (context == null) context = new Context(); else context.clearResponse();
            context.requestUrl = url;
            switch (mode)
            {
                case Mode.norveRio:
                    await Task.Run(() => requestW(url, context));
                    break;
                case Mode.DotNetLibrary:
                    await requestD(url, context);
                    break;
            }
            // Runs even when the request failed, so the callback must check responseStatusCode or
            // content itself.
            var completeCallback = context.completeCallback;
            if (completeCallback != null) completeCallback(context);
            return context;
        }

        private static async Task requestD(string url, Context context)
        {
            // A TaskCanceledException, which HttpClient raises on its timeout, is not logged. Any
            // other exception is logged with the URL. Both cases clear the response.
            try
            {
                using (var handler = new HttpClientHandler())
                {
                    if (context.cookieContainer != null) { handler.CookieContainer = context.cookieContainer; }
                    else { handler.UseCookies = false; }
                    if (context.networkCredential != null) { handler.Credentials = context.networkCredential; }
                    {
                        handler.AllowAutoRedirect = context.autoRedirect;
                        if (context.autoDecompression && handler.SupportsAutomaticDecompression) { handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate; }
                        bool hasProgress = context.progressCallbackInterval != 0 && context.progressCallback != null;
                        // With progress reporting the client timeout is fixed at one hour and the
                        // polling loop below governs the transfer. Otherwise requestTimeout
                        // applies.
                        using (var httpClient = new HttpClient(handler) { Timeout = hasProgress ? TimeSpan.FromHours(1) : TimeSpan.FromMilliseconds(context.requestTimeout) })
                        {
                            // The header is added explicitly next to AutomaticDecompression, and
                            // only for gzip and deflate.
                            if (context.autoDecompression && handler.SupportsAutomaticDecompression) { httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Encoding", "gzip, deflate"); }
                            if (context.requestUserAgent != null) { httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", context.requestUserAgent); }
                            // TryAddWithoutValidation's result is ignored, so a header the request
                            // collection refuses, such as Content-Type, is dropped without notice.
                            if (context.requestHeaderMap != null) { foreach (var pair in context.requestHeaderMap) { httpClient.DefaultRequestHeaders.TryAddWithoutValidation(pair.Key, pair.Value); } }
                            httpClient.DefaultRequestHeaders.ExpectContinue = context.requestExpectContinue;
                            HttpResponseMessage response;
                            // ResponseHeadersRead returns as soon as the headers arrive, so the
                            // body is streamed below. The string and byte[] branches use the
                            // default option, which buffers the whole body before SendAsync
                            // returns.
                            if (context.requestContent == null) { response = await httpClient.SendAsync(new HttpRequestMessage(new HttpMethod(context.requestMethod ?? "GET"), url), HttpCompletionOption.ResponseHeadersRead); }
                            else if (context.requestContent is string)
                            {
                                // The body is encoded as UTF-8. Its content type is
                                // form-urlencoded unless requestContentType replaces it.
                                var stringContent = new StringContent((string)context.requestContent, Encoding.UTF8, "application/x-www-form-urlencoded");
                                if (context.requestContentType != null) { stringContent.Headers.Remove("Content-Type"); stringContent.Headers.Add("Content-Type", context.requestContentType); }
                                response = await httpClient.SendAsync(new HttpRequestMessage(new HttpMethod(context.requestMethod ?? "POST"), url) { Content = stringContent });
                            }
                            else if (context.requestContent is byte[])
                            {
                                // The Content-Type header is always rewritten, defaulting to
                                // application/octet-stream.
                                var byteArrayContent = new ByteArrayContent((byte[])context.requestContent);
                                byteArrayContent.Headers.Remove("Content-Type");
                                byteArrayContent.Headers.Add("Content-Type", context.requestContentType ?? "application/octet-stream");
                                response = await httpClient.SendAsync(new HttpRequestMessage(new HttpMethod(context.requestMethod ?? "POST"), url) { Content = byteArrayContent });
                            }
                            else { response = await httpClient.SendAsync(new HttpRequestMessage(new HttpMethod(context.requestMethod ?? "GET"), url), HttpCompletionOption.ResponseHeadersRead); }
                            using (response)
                            {
                                context.responseStatusCode = response.StatusCode;
                                context.responseContentHeaderMapD = response.Content == null ? default(HttpContentHeaders) : response.Content.Headers;
                                context.responseHeaderMapD = response.Headers;
                                using (HttpContent content = response.Content)
                                {
                                    // Null when the server sends no Content-Length, for example
                                    // with a chunked body. The length checks below are then
                                    // skipped.
                                    long? contentLength = content.Headers.ContentLength;
                                    if (!hasProgress)
                                    {
                                        // The body is kept in memory unless a file name is set and
                                        // the status is 200, so an error page is never written to
                                        // the file. A length mismatch throws, which the catch logs
                                        // before clearing the response. When downloading, an
                                        // existing file whose length equals Content-Length is kept
                                        // and left unread if passDownloadFileIfExists is set, and
                                        // responseContentBytes stays null in either file case.
                                        if (context.downloadFileName == null || context.responseStatusCode != HttpStatusCode.OK) { context.responseContentBytes = await content.ReadAsByteArrayAsync(); if (contentLength != null && context.responseContentBytes.Length != contentLength) { throw new Exception("wHttpClient (context.responseContentBytes.Length != responseContentLength)"); } }
                                        else { if (!(context.passDownloadFileIfExists && (new wFileInfo(context.downloadFileName)).length == contentLength)) using (var fileStream = new FileStream(context.downloadFileName, FileMode.Create, FileAccess.Write, FileShare.Read)) { fileStream.SetLength(0); await content.CopyToAsync(fileStream); if (contentLength != null && fileStream.Length != contentLength) { throw new Exception("wHttpClient (fileStream.Length != responseContentLength)"); } } }
                                    }
                                    else
                                    {
                                        // Stays null when the existing file is kept, which skips
                                        // the copy and the callbacks.
                                        Stream stream = null;
                                        if (context.downloadFileName == null || context.responseStatusCode != HttpStatusCode.OK) { stream = new MemoryStream(); }
                                        else if (!(context.passDownloadFileIfExists && (new wFileInfo(context.downloadFileName)).length == content.Headers.ContentLength)) { stream = new FileStream(context.downloadFileName, FileMode.Create, FileAccess.Write, FileShare.Read); stream.SetLength(0); }
                                        if (stream != null)
                                        {
                                            using (stream)
                                            {
                                                // The copy is started but not awaited, so the loop
                                                // below can report progress while it runs.
                                                var task = content.CopyToAsync(stream);
                                                for (; ; )
                                                {
                                                    // The first call happens right after the copy
                                                    // starts. A false return clears the response and
                                                    // ends the request, so the caller sees status zero.
                                                    if (!context.progressCallback(context, stream.Length, content.Headers.ContentLength))
                                                    {
                                                        context.clearResponse();
                                                        return;
                                                    }
                                                    // Blocks the thread for up to
                                                    // progressCallbackInterval milliseconds. With 500
                                                    // the callback runs about twice a second until the
                                                    // copy finishes. A failed copy makes Wait throw, and
                                                    // the outer catch handles it.
                                                    if (task.Wait(context.progressCallbackInterval)) break;
                                                }
                                                if (contentLength != null && stream.Length != contentLength) { throw new Exception("wHttpClient (stream.Length != responseContentLength)"); }
                                                // A file download leaves this null, because only a
                                                // MemoryStream yields bytes.
                                                context.responseContentBytes = (stream as MemoryStream)?.ToArray();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { if (!(ex is TaskCanceledException)) wStatic.log(ex, url); context.clearResponse(); }
        }

        /// <summary>
        /// Speaks HTTP/1.1 straight over the socket stream with no TLS layer. It handles
        /// Content-Length, chunked and deflate bodies and follows 302 redirects. The outer loop
        /// repeats only when a redirect is followed. The catch does not log exceptions whose
        /// HResult is E_FAIL or COR_E_SYSTEM, logs every other one, and always clears the response.
        /// </summary>
        private static void requestW(string url, Context context)
        {
            try
            {
                for (; ; )
                {
                    var uri = new Uri(url);
                    // buffer, 4096 bytes, holds the data being worked on. newBuffer, 16384 bytes,
                    // is scratch space for shifting leftover bytes inside memoryStream.
                    var buffer = new byte[4096];
                    var newBuffer = new byte[buffer.Length * 4];
                    using (var client = new TcpClient(uri.Host, uri.Port))
                    using (var stream = client.GetStream())
                    using (var memoryStream = new MemoryStream(buffer.Length))
                    {
                        SetHandleInformation(client.Client.Handle, HANDLE_FLAG_INHERIT, 0);
                        byte[] requestContent = null;
                        var sb = new StringBuilder();
                        sb.Append((context.requestMethod ?? (context.requestContent == null ? "GET" : "POST")) + " " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Authority + "\r\nConnection: close\r\n");
                        // Only deflate is offered because DeflateStream is the only decoder below.
                        // A body with any other Content-Encoding is stored as received.
                        if (context.autoDecompression) { sb.Append("Accept-Encoding: deflate\r\n"); }
                        if (context.requestUserAgent != null) { sb.Append("User-Agent: " + context.requestUserAgent + "\r\n"); }
                        if (context.requestContent != null)
                        {
                            string contentType = null;
                            // A string body is sent as UTF-8 bytes. Content of any other type
                            // leaves requestContent null, so no body and no length headers are
                            // sent.
                            if (context.requestContent is string) { requestContent = Encoding.UTF8.GetBytes((string)context.requestContent); contentType = context.requestContentType ?? "application/x-www-form-urlencoded"; }
                            else if (context.requestContent is byte[]) { requestContent = (byte[])context.requestContent; contentType = context.requestContentType ?? "application/octet-stream"; }
                            if (requestContent != null) { sb.Append(string.Format("Content-Length: {0}\r\n", requestContent.Length)); sb.Append("Content-Type: " + contentType + "\r\n"); }
                        }
                        // Caller headers are appended exactly as given, with no validation or
                        // escaping.
                        if (context.requestHeaderMap != null) { foreach (var pair in context.requestHeaderMap) { sb.Append(pair.Key + ": " + pair.Value + "\r\n"); } }
                        sb.Append("\r\n");
                        // Encoding.ASCII turns any non-ASCII character in the headers into '?'.
                        var headerBytes = Encoding.ASCII.GetBytes(sb.ToString());
                        stream.Write(headerBytes, 0, headerBytes.Length);
                        if (requestContent != null) { stream.Write(requestContent, 0, requestContent.Length); }
                        // contentLength stays 0 when the response has neither Content-Length nor
                        // chunked encoding, and then no body is read.
                        var contentLength = 0L; var chunked = false;
                        {
                            string responseData; int headerEnd;
                            // memoryStream gathers raw bytes until the blank line that ends the
                            // headers appears. Each pass copies them from the start into buffer
                            // and searches there.
                            for (; ; )
                            {
                                memoryStream.Position = 0;
                                var recvBytes = memoryStream.Read(buffer, 0, buffer.Length);
                                responseData = Encoding.ASCII.GetString(buffer, 0, recvBytes);
                                headerEnd = responseData.IndexOf("\r\n\r\n");
                                if (headerEnd != -1) { responseData = responseData.Substring(0, headerEnd); break; }
                                if (memoryStream.Length >= buffer.Length) { return; }
                                // Reads only into the free part of the 4096-byte header window, so
                                // the accumulated header can never exceed buffer.Length. A header
                                // longer than that ends the request above, with no response.
                                var task = stream.ReadAsync(buffer, 0, buffer.Length - (int)memoryStream.Length);
                                // Waits at most requestTimeout for this one read. On timeout the
                                // method returns with the response still cleared.
                                var taskDelay = Task.Delay(context.requestTimeout); if (Task.WhenAny(task, taskDelay).Result == taskDelay) { return; }
                                recvBytes = task.Result;
                                // Zero bytes means the server closed the connection before the
                                // headers ended.
                                if (recvBytes <= 0) { return; }
                                memoryStream.Seek(0, SeekOrigin.End);
                                memoryStream.Write(buffer, 0, recvBytes);
                            }
                            // Keeps only the bytes after the blank line, which are the start of
                            // the body. If the headers end at index 200 and 1000 bytes were
                            // received, 796 body bytes remain in memoryStream.
                            memoryStream.Position = headerEnd + 4; {
                                var recvBytes = memoryStream.Read(newBuffer, 0, newBuffer.Length);
                                memoryStream.SetLength(0);
                                memoryStream.Write(newBuffer, 0, recvBytes);
                            }
                            HttpStatusCode statusCode; bool deflate; var headerMap = new Dictionary<string, string>(); {
                                using (var stringReader = new StringReader(responseData))
                                {
                                    string line;
                                    if ((line = stringReader.ReadLine()) == null) { return; }
                                    string[] statusLineParts;
                                    // "HTTP/1.1 200 OK" splits into three parts and part 1, "200",
                                    // is the status. A non-numeric status makes int.Parse throw,
                                    // and the catch handles it.
                                    if ((statusLineParts = line.Split(' ')).Length < 2) { return; }
                                    if (!statusLineParts[0].StartsWith("HTTP/")) { return; }
                                    statusCode = (HttpStatusCode)int.Parse(statusLineParts[1]);
                                    while (!string.IsNullOrWhiteSpace(line = stringReader.ReadLine()))
                                    {
                                        int sep;
                                        // A header line without a colon abandons the whole
                                        // response.
                                        if ((sep = line.IndexOf(':')) == -1) { return; }
                                        // Names are lower-cased and values trimmed. When a name
                                        // repeats, the last value wins.
                                        var key = line.Substring(0, sep).Trim().ToLowerInvariant();
                                        var value = line.Substring(sep + 1).Trim();
                                        headerMap[key] = value;
                                    }
                                }
                                deflate = headerMap.TryGetValue("content-encoding", out string contentEncoding) && contentEncoding.Equals("deflate", StringComparison.OrdinalIgnoreCase);
                                // An unparsable Content-Length abandons the response.
                                if (headerMap.TryGetValue("content-length", out string contentLengthValue) && !long.TryParse(contentLengthValue, out contentLength)) { return; }
                                // Matches the exact lower-case value "chunked" only. contentLength
                                // becomes long.MaxValue so the read loop runs until a zero-size
                                // chunk breaks it.
                                if (headerMap.TryGetValue("transfer-encoding", out string transferEncoding) && transferEncoding == "chunked") { contentLength = long.MaxValue; chunked = true; }
                            }
                            if (contentLength > 0)
                            {
                                // Writes to the file only when a name is set and the status is
                                // 200. FileMode.Create truncates any existing file.
                                using (var downloadFileStream = context.downloadFileName == null || statusCode != HttpStatusCode.OK ? default(FileStream) : new FileStream(context.downloadFileName, FileMode.Create, FileAccess.Write, FileShare.None))
                                using (var contentMemoryStreamEncoded = new MemoryStream())
                                using (var contentMemoryStreamDecoded = new MemoryStream())
                                using (var compressionStream = new DeflateStream(contentMemoryStreamEncoded, CompressionMode.Decompress))
                                {
                                    // Set when a chunk size line is incomplete. It forces a socket
                                    // read even though memoryStream still holds bytes.
                                    var readMore = false;
                                    // chunkedSize 0 means a size line is expected next. After the
                                    // first chunk, chunkedNextHex marks that the line begins with
                                    // the CRLF ending the previous chunk's data.
                                    var chunkedSize = default(int); var chunkedReceived = 0; var chunkedNextHex = false; uint elapsedFirst = 0;
                                    // recvBytes counts body bytes only; for chunked bodies it
                                    // counts chunk data and leaves out the size lines.
                                    for (var recvBytes = 0L; recvBytes < contentLength;)
                                    {
                                        // At most 4096 bytes per pass, and never past the declared
                                        // length. Chunked bodies always use 4096 because
                                        // contentLength is long.MaxValue.
                                        var remainSize = Math.Min(buffer.Length, contentLength - recvBytes);
                                        if (readMore || memoryStream.Length == 0)
                                        {
                                            var task = stream.ReadAsync(buffer, 0, (int)remainSize);
                                            var taskDelay = Task.Delay(context.requestTimeout); if (Task.WhenAny(task, taskDelay).Result == taskDelay) { return; }
                                            var readResult = task.Result;
                                            if (readResult <= 0) { return; }
                                            memoryStream.Write(buffer, 0, readResult);
                                            readMore = false;
                                        }
                                        // Moves up to remainSize bytes into buffer and writes the
                                        // rest back into memoryStream, so the stream holds only
                                        // bytes not yet consumed.
                                        memoryStream.Position = 0;
                                        var readSize = memoryStream.Read(buffer, 0, (int)remainSize);
                                        var recvSize = memoryStream.Read(newBuffer, 0, newBuffer.Length);
                                        memoryStream.SetLength(0);
                                        memoryStream.Write(newBuffer, 0, recvSize);
                                        if (chunked)
                                        {
                                            if (chunkedSize == 0)
                                            {
                                                string sizeLineText; int sizeLineEnd;
                                                // A size line needs at least 3 bytes ("0\r\n"), or 5
                                                // when it starts with the previous CRLF, and only
                                                // the first 32 bytes are searched. Otherwise the
                                                // bytes are written back and more data is read.
                                                if (readSize < (chunkedNextHex ? 5 : 3) || (sizeLineEnd = (sizeLineText = Encoding.UTF8.GetString(buffer, 0, readSize < 32 ? readSize : 32)).IndexOf('\r', chunkedNextHex ? 2 : 0)) == -1 || sizeLineEnd + 2 > sizeLineText.Length)
                                                {
                                                    memoryStream.Write(buffer, 0, readSize);
                                                    readMore = true;
                                                    continue;
                                                }
                                                sizeLineEnd += 2;
                                                // The slice keeps its surrounding CR and LF, which
                                                // HexNumber accepts as whitespace. "1a\r\n" has '\r'
                                                // at 2, so sizeLineEnd is 4 and the size is 26.
                                                // "\r\n1a\r\n" has its search start at 2, finds '\r'
                                                // at 4, and also gives 26.
                                                chunkedSize = int.Parse(sizeLineText.Substring(0, sizeLineEnd), System.Globalization.NumberStyles.HexNumber);
                                                // A zero-size chunk ends the body; anything after it
                                                // is not read.
                                                if (chunkedSize == 0) { break; }
                                                // Shifts the chunk data that followed the size line
                                                // to the front of buffer.
                                                Array.Copy(buffer, sizeLineEnd, buffer, 0, readSize - sizeLineEnd);
                                                readSize -= sizeLineEnd;
                                                if (readSize == 0) { continue; }
                                            }
                                            // Bytes still owed to the current chunk: with a
                                            // 26-byte chunk and 10 already received, 16.
                                            remainSize = chunkedSize - chunkedReceived;
                                            // Bytes past the end of the current chunk belong to
                                            // the next size line. They are pushed back into
                                            // memoryStream, ahead of the later bytes it still
                                            // holds, for the next pass.
                                            if (readSize > remainSize)
                                            {
                                                memoryStream.SetLength(0);
                                                memoryStream.Write(buffer, (int)remainSize, readSize - (int)remainSize);
                                                memoryStream.Write(newBuffer, 0, recvSize);
                                                readSize = (int)remainSize;
                                            }
                                            chunkedReceived += readSize;
                                            // A finished chunk resets the counters, and the next
                                            // size line is parsed as one that begins with CRLF.
                                            if (chunkedReceived == chunkedSize) { chunkedReceived = 0; chunkedSize = 0; chunkedNextHex = true; }
                                        }
                                        recvBytes += readSize;
                                        if (deflate)
                                        {
                                            // Appends the encoded bytes, rewinds, and decodes
                                            // everything available into the file or memory. Only
                                            // the bytes the DeflateStream left unread stay in the
                                            // encoded stream, and more than 16384 of them throws.
                                            contentMemoryStreamEncoded.Write(buffer, 0, readSize);
                                            contentMemoryStreamEncoded.Position = 0;
                                            if (downloadFileStream != null) { compressionStream.CopyTo(downloadFileStream); } else { compressionStream.CopyTo(contentMemoryStreamDecoded); }
                                            readSize = contentMemoryStreamEncoded.Read(newBuffer, 0, newBuffer.Length);
                                            if (contentMemoryStreamEncoded.Length - contentMemoryStreamEncoded.Position > 0) { throw new Exception(string.Format("Out of buffer. recvBytes: {0}, contentLength: {1}, memoryStream.Position: {2}, memoryStream.Length: {3} readResult: {4}", recvBytes, contentLength, contentMemoryStreamEncoded.Position, contentMemoryStreamEncoded.Length, readSize)); }
                                            contentMemoryStreamEncoded.SetLength(0);
                                            contentMemoryStreamEncoded.Write(newBuffer, 0, readSize);
                                        }
                                        else
                                        {
                                            if (downloadFileStream != null) { downloadFileStream.Write(buffer, 0, readSize); } else { contentMemoryStreamDecoded.Write(buffer, 0, readSize); }
                                        }
                                        // The throttle is wStatic.isFirstOrElapsed with
                                        // elapsedFirst and the interval. The total is null for
                                        // chunked bodies. A false return ends the request before
                                        // the status is stored.
                                        if (context.progressCallbackInterval != 0 && context.progressCallback != null && wStatic.isFirstOrElapsed(ref elapsedFirst, wStatic.getTimer, context.progressCallbackInterval)) { if (!context.progressCallback(context, recvBytes, chunked ? default(long?) : contentLength)) { return; } }
                                    }
                                    // Empty rather than null when the body went to a file.
                                    context.responseContentBytes = contentMemoryStreamDecoded.ToArray();
                                }
                            }
                            // Set only after the whole body has been read, so any earlier return
                            // leaves the status at zero.
                            context.responseStatusCode = statusCode;
                            context.responseHeaderMapW = headerMap;
                            // Only 302 is followed here. The method, body and content type are
                            // dropped so the next pass sends a plain GET to the Location value,
                            // which may be relative to the current URL.
                            if (context.autoRedirect && context.responseStatusCode == HttpStatusCode.Found && context.responseHeaderMapW.TryGetValue("location", out string locationValue))
                            {
                                context.requestMethod = null; context.requestContent = null; context.requestContentType = null;
                                context.clearResponse();
                                url = new Uri(new Uri(url), locationValue).AbsoluteUri;
                                // Starts a new connection for the redirected URL.
                                continue;
                            }
                        }
                        // Leaves the loop when no redirect is followed.
                        break;
                    }
                }
            }
            catch (Exception ex) { const uint E_FAIL = 0x80004005, COR_E_SYSTEM = 0x80131501; switch (unchecked((uint)ex.HResult)) { case E_FAIL: case COR_E_SYSTEM: break; default: wStatic.log(ex, null); break; } context.clearResponse(); }
        }
    }
}
