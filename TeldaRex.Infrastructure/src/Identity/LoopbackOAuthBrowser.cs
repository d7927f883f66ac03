/*
 * Runs an OAuth authorization-code sign-in through the system browser and catches the redirect on
 * a local loopback HTTP address. BeginAsync checks that the platform supports this and returns a
 * Session. The Session's constructor picks a free loopback port, starts an HttpListener there and
 * exposes that address as RedirectUri, which the caller puts into the authorization URL.
 * GetCodeAsync opens the URL, waits up to five minutes for one request, answers the browser with a
 * small HTML page, and returns the code once the error, code and state checks pass. Disposing the
 * session closes the listener.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text;
using TeldaRex.Application.Identity;

namespace TeldaRex.Infrastructure.Identity;

/// <summary>
/// Loopback: the system browser signs in and redirects to <c>http://127.0.0.1:&lt;port&gt;/</c>,
/// where a local listener picks up the authorization code. Not available on Android or iOS.
/// </summary>
public sealed class LoopbackOAuthBrowser : IOAuthBrowser
{
    /// <summary>
    /// Mac Catalyst also reports as iOS, so the nested check excludes only plain iOS.
    /// </summary>
    public bool IsSupported => !OperatingSystem.IsAndroid()
        && !(OperatingSystem.IsIOS() && !OperatingSystem.IsMacCatalyst())
        && HttpListener.IsSupported;

    /// <summary>
    /// The returned session is already listening, because its constructor starts the listener.
    /// </summary>
    public Task<IOAuthBrowserSession> BeginAsync(string? preferredRedirectUri = null,
                                                 CancellationToken ct = default)
    {
        if (!IsSupported)
            throw new InvalidOperationException("A loopback redirect isn't available on this platform.");
        return Task.FromResult<IOAuthBrowserSession>(new Session());
    }

    private sealed class Session : IOAuthBrowserSession
    {
        private readonly HttpListener _listener;

        public Session()
        {
            // The address is built from this probed port, so the redirect URI and the listener
            // prefix are the same string.
            int port = FreePort();
            RedirectUri = $"http://127.0.0.1:{port}/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(RedirectUri);
            _listener.Start();
        }

        public string RedirectUri { get; }

        public async Task<string> GetCodeAsync(string authorizationUrl, string expectedState,
                                               CancellationToken ct = default)
        {
            // UseShellExecute hands the URL to the operating system, which opens it in the default
            // browser.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(authorizationUrl) { UseShellExecute = true });

            // The linked source fires on the caller's cancellation or after five minutes,
            // whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            Task<HttpListenerContext> contextTask = _listener.GetContextAsync();
            // GetContextAsync ignores cancellation; race it against a delay so a lingering
            // browser tab can't hang the app.
            if (await Task.WhenAny(contextTask, Task.Delay(Timeout.Infinite, timeout.Token)) != contextTask)
                throw new OperationCanceledException("Google sign-in timed out waiting for the browser.");

            // The task has already finished here, so awaiting it only takes the result or rethrows
            // a listener failure.
            HttpListenerContext context = await contextTask;
            NameValueCollection query = context.Request.QueryString;
            string? code = query["code"];
            string? error = query["error"];
            string? state = query["state"];

            // The browser gets its page before any check can throw. The "ok" flag depends only on
            // error and code, and state is compared afterwards.
            await RespondAsync(context, ok: error is null && code is not null);

            if (error is not null)
                throw new InvalidOperationException("Google sign-in was refused: " + error);
            if (code is null)
                throw new InvalidOperationException("Google sign-in returned no authorization code.");
            // The comparison is ordinal, so a missing state never matches a non-null
            // expectedState.
            if (!string.Equals(state, expectedState, StringComparison.Ordinal))
                throw new InvalidOperationException("Google sign-in state did not match; the response was discarded.");

            return code;
        }

        public void Dispose() => _listener.Close();

        private static int FreePort()
        {
            using var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static async Task RespondAsync(HttpListenerContext context, bool ok)
        {
            string body = $"""
                <!doctype html><meta charset="utf-8"><title>TeldaRex</title>
                <body style="font-family:system-ui;display:grid;place-items:center;height:100vh;margin:0;background:#faf7f2;color:#1d2b23">
                <div style="text-align:center">
                  <h1 style="font-weight:800">{(ok ? "Signed in" : "Sign-in failed")}</h1>
                  <p>{(ok ? "You can close this tab and return to TeldaRex." : "Return to TeldaRex and try again.")}</p>
                </div>
                """;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "text/html; charset=utf-8";
            // The length is the UTF-8 byte count, not the string length.
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            // Closing the response sends the page and ends this single request.
            context.Response.Close();
        }
    }
}
