/*
 * Sends JSON POSTs to one cloud root and hands back the parsed answer, blocking the caller until
 * the call ends. The constructor fixes redirect and cookie handling. Link then sets the root,
 * time-out and content type, and must run before the first post. The header methods fill a table
 * that is copied onto every request. After each post the caller reads Outcome, Status and
 * NoAnswerReason, which describe only the latest call and are overwritten by the next.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    // JSON client of the cloud drivers, on HttpClient
    public class SOLNOTECHttp
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly HttpClient _client;
        /// <summary>
        /// Copied onto each request rather than onto the client, so a header changed between calls
        /// takes effect on the next call.
        /// </summary>
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private Uri _root;
        /// <summary>
        /// Used until Link replaces it.
        /// </summary>
        private string _contentType = "application/json";

        // Outcome, status and reason of the last call
        public HttpOutcome Outcome { get; private set; } = HttpOutcome.NoAnswer;
        /// <summary>
        /// 0 when the last call got no answer.
        /// </summary>
        public int Status { get; private set; }
        public bool Answered
        {
            get
            {
                // True for any HTTP status, refused or failed included.
                return Outcome != HttpOutcome.NoAnswer;
            }
        }
        public string NoAnswerReason { get; private set; } = string.Empty;

        public SOLNOTECHttp(bool followRedirects, bool useCookies)
        {
            // Redirect and cookie handling are fixed for the client's life.
            _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = followRedirects, UseCookies = useCookies });
        }

        public void Link(string rootUrl, int timeoutSeconds, string contentType)
        {
            onConsole?.Invoke("SOLNOTECHttp.Link(rootUrl=" + rootUrl + ")");
            _root = new Uri(rootUrl.TrimEnd('/') + "/");
            // HttpClient accepts a new Timeout only before its first request, so Link has to come
            // before any post.
            _client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            _contentType = contentType;
        }

        public void AddAcceptHeader(string mediaType)
        {
            // Replaces any earlier Accept value.
            _headers["Accept"] = mediaType;
        }

        // Sets the header on every later call, replacing an earlier value
        public void AddDefaultHeader(string name, string value)
        {
            _headers[name] = value;
        }

        // Posts body as JSON and returns the parsed answer, for a refused status too; null when no
        // answer came or it is not JSON. tries is how many times the call is sent while no answer
        // comes.
        public T postJSON<T>(string path, object body, int tries = 1) where T : class
        {
            // Serialized once, so every try sends the same text.
            string json = JsonConvert.SerializeObject(body);
            // Left only by a return. A tries value of 1, 0 or less gives exactly one attempt.
            for (int attempt = 1; ; attempt++)
            {
                onConsole?.Invoke("SOLNOTECHttp.postJSON(path=" + path + ", attempt=" + attempt + ")");
                string text;
                try
                {
                    // The leading slash is removed because a rooted path would resolve against the
                    // host and drop the root's path.
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(_root, path.TrimStart('/'))))
                    {
                        foreach (KeyValuePair<string, string> header in _headers)
                        {
                            // Content headers such as Content-Type are refused as request headers
                            // and silently skipped; the content type comes from _contentType
                            // instead.
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                        request.Content = new StringContent(json, Encoding.UTF8, _contentType);
                        // Blocks on the async call. GetResult rethrows the original exception
                        // rather than an AggregateException, and a time-out surfaces as an
                        // OperationCanceledException.
                        using (HttpResponseMessage response = _client.SendAsync(request).GetAwaiter().GetResult())
                        {
                            text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            // Set only after the body was read. A failure while reading falls into
                            // the catch, which resets Status to 0.
                            Status = (int)response.StatusCode;
                        }
                    }
                }
                catch (Exception e)
                {
                    Status = 0;
                    Outcome = HttpOutcome.NoAnswer;
                    // Gives time-out for a cancellation. Otherwise it gives the inner message,
                    // such as a socket error wrapped in an HttpRequestException, or the
                    // exception's own message.
                    NoAnswerReason = e is OperationCanceledException ? "time-out" : (e.InnerException ?? e).Message;
                    onConsole?.Invoke("SOLNOTECHttp.postJSON.noAnswer=" + NoAnswerReason);
                    // Only calls that got no answer are retried. A 500 is returned at once.
                    if (attempt < tries)
                    {
                        continue;
                    }
                    return null;
                }

                // For example, 204 gives Ok, 403 gives Refused, 503 gives Later, and 404 or 500
                // give Failed. A 3xx while redirects are off also gives Failed.
                Outcome = Status >= 200 && Status < 300 ? HttpOutcome.Ok
                    : Status == 401 || Status == 403 ? HttpOutcome.Refused
                    : Status == 429 || Status == 503 ? HttpOutcome.Later
                    : HttpOutcome.Failed;
                onConsole?.Invoke("SOLNOTECHttp.postJSON.status=" + Status);
                try
                {
                    // The body is parsed whatever the status, so a refusal's error record still
                    // reaches the caller. Text that is not JSON throws and is reported below.
                    return JsonConvert.DeserializeObject<T>(text);
                }
                catch (Exception e)
                {
                    onException?.Invoke("SOLNOTECHttp.postJSON(" + path + ")", e);
                    return null;
                }
            }
        }

        public void Dispose()
        {
            // Releases the client; no call may follow.
            _client.Dispose();
        }
    }
}
