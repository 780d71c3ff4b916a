using System.Net;
using System.Net.Http.Headers;
using Microsoft.JSInterop;

namespace CyvaNiaBlazorClient.Services
{
    /// <summary>
    /// Outgoing auth for the browser-resident app: attaches the licence token
    /// kept in localStorage as a Bearer header, and on a 401 waits for a new
    /// token to appear and replays the request once with it.
    /// </summary>
    public class AuthHeaderHandler : DelegatingHandler
    {
        // localStorage key of the stored token - do not rename without
        // migrating existing tokens.
        private const string TokenKey = "sfm.license.token";
        private readonly IJSInProcessRuntime? _js;

        /// <summary>
        /// Holds null outside the in-process runtime; then no token is read and requests go out
        /// without a header.
        /// </summary>
        public AuthHeaderHandler(IJSRuntime js) => _js = js as IJSInProcessRuntime;

        private string? TryGetToken()
        {
            // Any interop failure counts as no token rather than failing the request.
            try { return _js?.Invoke<string?>("localStorage.getItem", TokenKey); }
            catch { return null; }
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Re-read right before send, not once at handler construction, so
            // a token written after the handler was created is picked up by
            // the very next request.
            var token = TryGetToken();
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Buffer the body before sending so the 401 replay below has
            // something to reattach.
            byte[]? bodyBytes = null; string? contentType = null;
            if (request.Content != null)
            {
                // Reading the body here buffers it, so the replay below can send the same bytes.
                bodyBytes = await request.Content.ReadAsByteArrayAsync(cancellationToken);
                contentType = request.Content.Headers.ContentType?.ToString();
            }
            var response = await base.SendAsync(request, cancellationToken);

            // On 401, poll for a new token for up to ~20 s and replay once.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // 40 polls of 500 ms give up to about 20 s; if no new token appears, the original
                // 401 is returned.
                for (int i = 0; i < 40; i++)
                {
                    // Cancellation during the wait throws instead of returning the 401.
                    await Task.Delay(500, cancellationToken);
                    var fresh = TryGetToken();
                    // A token that equals the one already rejected does not trigger a replay.
                    if (!string.IsNullOrEmpty(fresh) && fresh != token)
                    {
                        // A new message is built because a sent HttpRequestMessage cannot be sent
                        // again.
                        var retry = new HttpRequestMessage(request.Method, request.RequestUri)
                        { Version = request.Version };
                        foreach (var h in request.Headers)
                            retry.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", fresh);
                        if (bodyBytes != null)
                        {
                            retry.Content = new ByteArrayContent(bodyBytes);
                            if (contentType != null)
                                retry.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                        }
                        // The 401 response is disposed only when it is replaced by the retry's
                        // response.
                        response.Dispose();
                        response = await base.SendAsync(retry, cancellationToken);
                        // Only one replay is made; a second 401 is returned to the caller as it
                        // is.
                        break;
                    }
                }
            }
            return response;
        }
    }
}
