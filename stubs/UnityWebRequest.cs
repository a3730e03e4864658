// Stand-in for UnityEngine.Networking (UnityWebRequest and its handlers): the request is really sent
// through System.Net.Http.HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient();

        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        // The form is sent as given (already url-encoded), with the form content type unless a
        // Content-Type header is set later.
        public static UnityWebRequest PostWwwForm(string uri, string form)
        {
            return new UnityWebRequest(uri, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(form ?? string.Empty)) { contentType = "application/x-www-form-urlencoded" },
                downloadHandler = new DownloadHandlerBuffer(),
            };
        }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            operation = new UnityWebRequestAsyncOperation(this);
            _ = Send();
            return operation;
        }

        async Task Send()
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                byte[] body = uploadHandler?.data;
                if (body != null)
                {
                    message.Content = new ByteArrayContent(body);
                    if (uploadHandler.contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var header in headers)
                {
                    if (message.Content != null && header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        message.Content.Headers.Remove("Content-Type");
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", header.Value);
                    }
                    else if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using HttpResponseMessage response = await client.SendAsync(message, abort.Token).ConfigureAwait(false);
                byte[] received = await response.Content.ReadAsByteArrayAsync(abort.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                if (downloadHandler != null) downloadHandler.data = received;
                // HttpClient calls only 2xx codes success, so a 3xx that reaches here is a
                // ProtocolError; Unity reports a protocol error only from code 400 upward.
                if (response.IsSuccessStatusCode) result = Result.Success;
                else
                {
                    error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}".TrimEnd();
                    result = Result.ProtocolError;
                }
            }
            catch (Exception ex)
            {
                error = abort.IsCancellationRequested ? "Request aborted" : ex.Message;
                result = Result.ConnectionError;
            }
            // Completion and every continuation it runs happen on the thread-pool thread that
            // finished the request, whereas Unity completes requests on the main thread during its
            // update.
            operation.Complete();
        }

        public void Dispose()
        {
            if (result == Result.InProgress && operation != null) abort.Cancel();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation
    {
        readonly object gate = new object();
        Action continuations;
        volatile bool done;

        public UnityWebRequest webRequest { get; }
        public bool isDone => done;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }

        // Runs the continuation once the request is done (at once if it already is).
        internal void WhenDone(Action continuation)
        {
            lock (gate)
            {
                if (!done) { continuations += continuation; return; }
            }
            continuation();
        }

        internal void Complete()
        {
            Action run;
            lock (gate) { done = true; run = continuations; continuations = null; }
            run?.Invoke();
        }
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() => data = null;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? string.Empty : Encoding.UTF8.GetString(data);
        public void Dispose() => data = null;
    }

    public class DownloadHandlerBuffer : DownloadHandler { }
}
