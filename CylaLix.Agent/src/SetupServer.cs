/*
 * Runs a temporary HTTP form that collects a service URL and agent key, checks a per-run setup
 * code, saves the result through AgentConfig and hands it back. RunAsync binds a port with
 * BindFree, which stores the listener in _listener. A background loop then passes each request to
 * Handle, one at a time. Handle completes a shared TaskCompletionSource only after a successful
 * save, which lets RunAsync return and close the listener. Wrong codes are counted per remote
 * address in _failures under _codeLock, and LockedOut refuses an address once it reaches
 * MaxFailures inside the lockout window.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CylaLix.Agent
{
    /// <summary>
    /// One-shot web setup page. The player POSTs the setup code, serviceUrl and agentKey;
    /// we save the file, return success, and hand the saved config back to the caller.
    /// </summary>
    public sealed class SetupServer
    {
        private readonly string _modFolder;
        private readonly Action<string> _log;
        /// <summary>
        /// Set only by BindFree and cleared by RunAsync's finally; the request loop checks it on
        /// every pass, so nulling it ends the loop.
        /// </summary>
        private HttpListener _listener;

        // SECURITY: this listener has no TLS of its own, and anything on the LAN could submit
        // the form. It is gated on a per-run setup code with a per-address lockout — never
        // expose it publicly without a proper certificate in front of it.

        /// <summary>Wrong setup codes allowed from one address before it is locked out.</summary>
        public const int MaxFailures = 5;

        /// <summary>How long a locked-out address stays locked out.</summary>
        public const int LockoutMinutes = 10;

        /// <summary>
        /// Caps the /save body, checked once against the declared length and again against the
        /// characters actually read, since a request may declare no length at all.
        /// </summary>
        private const int MaxBodyBytes = 8192;

        /// <summary>
        /// An address is refused only while both hold: at least MaxFailures recorded failures and
        /// the current time before the stored deadline. An expired entry is not removed, but it
        /// fails the time test.
        /// </summary>
        private bool LockedOut(string address, DateTime now)
        {
            lock (_codeLock)
                return _failures.TryGetValue(address, out var f) && f.count >= MaxFailures && now < f.until;
        }

        /// <summary>
        /// Both sides are normalized first, so "abcd efgh" matches "ABCD-EFGH". A missing or
        /// shorter submission is padded with zero bytes in the loop, and the length XOR keeps it
        /// unequal even if the padding happened to match.
        /// </summary>
        private bool CodeAccepted(string submitted, string address, DateTime now)
        {
            var a = Encoding.ASCII.GetBytes(Normalize(_code));
            var b = Encoding.ASCII.GetBytes(Normalize(submitted));

            // Compare length and every byte in constant time, then record the failure.
            int difference = a.Length ^ b.Length;
            for (int i = 0; i < a.Length; i++)
            {
                int other = i < b.Length ? b[i] : 0;
                difference |= a[i] ^ other;
            }
            if (difference == 0) return true;

            lock (_codeLock)
            {
                // A previous entry counts only while its window is still open; otherwise the count
                // restarts at one. Each failure pushes the deadline to ten minutes after itself.
                // With failures at minutes 0, 1, 2, 3 and 4, the fifth gives count 5, and the
                // address stays locked until minute 14.
                var f = _failures.TryGetValue(address, out var existing) && now < existing.until
                    ? existing
                    : (count: 0, until: DateTime.MinValue);
                _failures[address] = (f.count + 1, now.AddMinutes(LockoutMinutes));
            }

            return false;
        }

        /// <summary>Alphabet for the 8-character one-time setup code (4-4 grouping), generated fresh for each setup run.</summary>
        private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"; // no 0/O/1/I/L

        /// <summary>
        /// Created once in the constructor, so the code stays the same for the whole life of this
        /// instance and every retry must use it.
        /// </summary>
        private readonly string _code;
        private readonly object _codeLock = new object();
        /// <summary>
        /// Keyed by the remote address text; entries are only added or replaced here, never
        /// removed.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, (int count, DateTime until)> _failures =
            new System.Collections.Generic.Dictionary<string, (int, DateTime)>();
        public SetupServer(string modFolder, Action<string> log = null)
        {
            _modFolder = modFolder ?? throw new ArgumentNullException(nameof(modFolder));
            // A null logger becomes a no-op, so every _log call below can run without a null
            // check.
            _log       = log ?? (_ => { });
            _code      = NewCode();
        }

        /// <summary>The code an operator must enter for this run — written to the log when setup starts.</summary>
        public string SetupCode => _code;

        static string NewCode()
        {
            var bytes = new byte[8];
            // Each of the eight random bytes picks a character by its remainder over the 31-symbol
            // alphabet. For example, byte 200 gives 200 % 31 = 14, which is 'R'. The result is
            // split as four characters, a hyphen, then four more.
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var chars = new char[8];
            for (int i = 0; i < 8; i++) chars[i] = CodeAlphabet[bytes[i] % CodeAlphabet.Length];
            return new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
        }

        /// <summary>Formatting/whitespace and case are not part of the code — "ABCD-EFGH", "abcd efgh" and
        /// "ABCDEFGH" are the same code.</summary>
        static string Normalize(string value)
        {
            // Keeps only letters and digits, upper-cased with the invariant culture, and treats
            // null as empty, so a missing field normalizes to an empty string.
            var sb = new StringBuilder();
            var raw = value ?? "";
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Start the listener, scanning upward from <paramref name="preferredPort"/> to the first free port.
        /// Returns when the player has submitted a non-empty serviceUrl + agentKey (or is canceled
        /// through <paramref name="ct"/>), then closes the listener.
        /// </summary>
        public async Task<AgentConfig> RunAsync(int preferredPort, System.Collections.Generic.ISet<int> reservedPorts, CancellationToken ct)
        {
            // Binds before logging, so the banner shows the port actually in use, which may be
            // above preferredPort.
            int port = BindFree(preferredPort, reservedPorts);
            _log("╔══════════════════════════════════════════════════════════════════╗");
            _log("║ CylaLix Agent — first-boot setup                              ║");
            _log("║ Open this URL in a browser to configure:                        ║");
            _log($"║   http://<this-server-ip>:{port,-4}/                             ║");
            _log($"║ (or http://localhost:{port}/ if you're on the box)               ║");
            _log("║ Setup code (shown only here): " + SetupCode + "                          ║");
            _log("╚══════════════════════════════════════════════════════════════════╝");

            // RunContinuationsAsynchronously keeps Handle's TrySetResult from running the awaiting
            // code inline on the request loop's thread, including the finally that closes the
            // listener. Cancelling ct cancels this task, which ends the await below with an
            // OperationCanceledException.
            var tcs = new TaskCompletionSource<AgentConfig>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (ct.Register(() => tcs.TrySetCanceled()))
            {
                // Requests are served one at a time: the next GetContextAsync starts only after
                // Handle finishes, so a slow client delays the others.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (!ct.IsCancellationRequested && _listener != null && _listener.IsListening)
                        {
                            HttpListenerContext ctx;
                            try
                            {
                                ctx = await _listener.GetContextAsync().ConfigureAwait(false);
                            }
                            catch
                            {
                                // Closing the listener in the finally below makes the pending
                                // GetContextAsync throw; returning here is how the loop ends after
                                // success or cancellation.
                                return;
                            }
                            try
                            {
                                await Handle(ctx, tcs).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                // A failure on one request is logged and the loop keeps serving,
                                // so the task only completes through a successful save,
                                // cancellation or an error outside a request.
                                _log("setup handle error: " + ex.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                }, ct);

                try
                {
                    return await tcs.Task.ConfigureAwait(false);
                }
                finally
                {
                    // Swaps the field to null before closing, so the loop's listener check also
                    // fails.
                    var l = _listener;
                    _listener = null;
                    l?.Close();
                }
            }
        }

        /// <summary>
        /// Tries each port from preferred upward. Ports in reservedPorts are skipped without using
        /// up one of the 21 attempts; only failed binds count. For each port, the all-hosts prefix
        /// is tried first and, if HttpListener refuses it, a localhost-only prefix. With preferred
        /// 8080 and 8081 reserved, the order is 8080, 8082, 8083 and so on.
        /// </summary>
        private int BindFree(int preferred, ISet<int> reservedPorts)
        {
            const int maxRetries = 21;
            var attempts = 0;
            var port = preferred;

            while (attempts < maxRetries && port <= 65535)
            {
                if (reservedPorts.Contains(port))
                {
                    _log($"[CylaLix] skipping setup port {port} — reserved by 7DTD serverconfig.xml");
                    port++;
                    continue;
                }
                try
                {
                    var listener = new HttpListener();
                    listener.Prefixes.Add($"http://+:{port}/");
                    listener.Start();
                    _listener = listener;
                    return port;
                }
                catch (HttpListenerException)
                {
                    try
                    {
                        var listener = new HttpListener();
                        listener.Prefixes.Add($"http://localhost:{port}/");
                        listener.Start();
                        _listener = listener;
                        return port;
                    }
                    catch { /* try the next port */ }
                }
                attempts++;
                port++;
            }

            // port - 1 is the last port considered, because the loop increments after each try.
            throw new InvalidOperationException($"Could not bind any setup port starting at {preferred} (after {attempts} attempts, scanning to {port - 1})");
        }

        private async Task Handle(HttpListenerContext ctx, TaskCompletionSource<AgentConfig> tcs)
        {
            var req  = ctx.Request;
            var resp = ctx.Response;
            try
            {
                // The address text is the lockout key, so requests without a remote endpoint all
                // share the key "unknown".
                var address = req.RemoteEndPoint?.Address?.ToString() ?? "unknown";
                // Refuse locked-out addresses before they try another code.
                if (req.HttpMethod == "POST" && req.Url.AbsolutePath == "/save" && LockedOut(address, DateTime.UtcNow))
                {
                    Reply(resp, 429, RenderForm(AgentConfig.Load(_modFolder),
                        "Too many wrong setup codes from this address. Try again in " + LockoutMinutes + " minutes."));
                    return;
                }
                if (req.HttpMethod == "POST" && req.Url.AbsolutePath == "/save")
                {
                    // ContentLength64 is -1 when no length is declared, so this check only catches
                    // declared oversize bodies; the read below catches the rest.
                    if (req.ContentLength64 > MaxBodyBytes)
                    {
                        Reply(resp, 413, RenderForm(AgentConfig.Load(_modFolder), "The form was too large."));
                        return;
                    }
                    string body;
                    using (var sr = new System.IO.StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8))
                    {
                        // Reading one character more than the limit shows whether the body
                        // overflowed, without reading all of it; ReadBlockAsync returns fewer
                        // characters only at the end of the stream.
                        var buf = new char[MaxBodyBytes + 1];
                        var n = await sr.ReadBlockAsync(buf, 0, buf.Length).ConfigureAwait(false);
                        if (n > MaxBodyBytes)
                        {
                            Reply(resp, 413, RenderForm(AgentConfig.Load(_modFolder), "The form was too large."));
                            return;
                        }
                        body = new string(buf, 0, n);
                    }
                    var form = ParseForm(body);

                    // The code is checked before any field is used, so a wrong code never touches
                    // the saved config. A missing setupCode field is passed as null and counts as
                    // a failure.
                    if (!CodeAccepted(form.TryGetValue("setupCode", out var submittedCode) ? submittedCode : null,
                            address, DateTime.UtcNow))
                    {
                        _log("[CylaLix] setup form rejected: wrong setup code from " + address);
                        Reply(resp, 403, RenderForm(AgentConfig.Load(_modFolder),
                            "That setup code is not right. Copy it from this server's console or log."));
                        return;
                    }

                    var cfg = AgentConfig.Load(_modFolder);
                    cfg.ServiceUrl = form.TryGetValue("serviceUrl", out var u) ? u.Trim().TrimEnd('/') : "";
                    cfg.AgentKey   = form.TryGetValue("agentKey",   out var k) ? k.Trim() : "";

                    if (!cfg.IsConfigured)
                    {
                        // The page is redrawn with the submitted service URL kept; the key field
                        // is never prefilled.
                        Reply(resp, 400, RenderForm(cfg, "ServiceUrl and AgentKey are required."));
                        return;
                    }

                    try
                    {
                        cfg.Save(_modFolder);
                    }
                    catch (Exception saveEx)
                    {
                        // A save directory the service account can't write to should give the
                        // operator a page with an actionable message, not a dropped request.
                        _log("setup save failed: " + saveEx.Message);
                        Reply(resp, 500,
                            RenderForm(cfg, "The configuration could not be saved. Check the save-directory permissions and try again."));
                        return;
                    }

                    // The reply is written before the result is set, because completing the task
                    // leads RunAsync to close the listener.
                    Reply(resp, 200, RenderSaved(cfg));
                    tcs.TrySetResult(cfg);
                    return;
                }

                // GET / (or anything else) — serve the form pre-filled.
                Reply(resp, 200, RenderForm(AgentConfig.Load(_modFolder), null));
            }
            finally
            {
                // Closes the response on every path, including the early returns, so the browser
                // is not left waiting on an open request; an error during close is ignored.
                try { resp.Close(); } catch { }
            }
        }

        private static void Reply(HttpListenerResponse resp, int status, string html)
        {
            // ContentLength64 is set from the UTF-8 byte count, not the string length, before
            // anything is written.
            resp.StatusCode = status;
            resp.ContentType = "text/html; charset=utf-8";
            var bytes = Encoding.UTF8.GetBytes(html);
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static string RenderForm(AgentConfig cfg, string error)
        {
            // The error text and the prefilled service URL go through Esc, so characters such as <
            // or ' cannot break the markup.
            var errBlock = error is null ? "" : $"<div class='err'>{Esc(error)}</div>";
            return Layout($@"
<h1>CylaLix Agent — Setup</h1>
<p class='muted'>Drop in the credentials from your Hub page. Once saved, the Agent will dial the Service and start working.</p>
{errBlock}
<p class='muted' style='font-size:12px; margin:0 0 12px;'>Your server's name comes from the Hub (where you created it). Nothing to set here.</p>
<form method='POST' action='/save' autocomplete='off'>
  <label>Setup code <input name='setupCode' placeholder='XXXX-XXXX' required></label>
  <p class='muted' style='font-size:12px; margin:-8px 0 12px;'>Printed in this server's console and log when the Agent started setup.</p>
  <label>Service URL <input name='serviceUrl' value='{Esc(cfg.ServiceUrl)}' placeholder='https://cylalix.com' required></label>
  <label>Agent key <input name='agentKey' type='password' placeholder='rb_xxxxxxxxxxxx' required></label>
  <button type='submit'>Save and connect</button>
</form>
");
        }

        private static string RenderSaved(AgentConfig cfg)
        {
            return Layout($@"
<h1>Configured.</h1>
<p>The Agent will now dial <code>{Esc(cfg.ServiceUrl)}</code>. You can close this window.</p>
<p class='muted'>Your configuration remains in its loaded location. New setup normally saves <code>Saves/cylalix.json</code> inside the server's user-data directory, with the server-root <code>cylalix.json</code> as a fallback. Edit that file to reconfigure, then restart the server.</p>
");
        }

        /// <summary>
        /// Doubled braces in this interpolated string are literal CSS braces; only {body} is
        /// substituted.
        /// </summary>
        private static string Layout(string body) => $@"<!doctype html>
<html><head><meta charset='utf-8'><title>CylaLix Setup</title>
<style>
  :root {{ --bg:#060a0f; --panel:rgba(15,22,32,.78); --border:rgba(125,211,252,.32); --accent:#26c6da; --accent2:#7dd3fc; --text:#e5f2ff; --muted:#7ea0bd; --red:#f87171; }}
  * {{ box-sizing: border-box; }}
  body {{ font-family: 'Inter', system-ui, sans-serif; background: var(--bg); color: var(--text); margin: 0; padding: 80px 20px; min-height: 100vh; }}
  body {{ background: radial-gradient(1200px 800px at 12% -8%, rgba(38,198,218,.16), transparent 60%), radial-gradient(ellipse at center top, #0a1420 0%, #060a0f 70%); }}
  .wrap {{ max-width: 540px; margin: 0 auto; background: var(--panel); border: 1px solid var(--border); border-radius: 14px; padding: 36px; backdrop-filter: blur(10px); }}
  h1 {{ color: var(--accent); margin: 0 0 14px; }}
  label {{ display: block; margin: 16px 0; font-size: 13px; color: var(--muted); text-transform: uppercase; letter-spacing: 1px; font-weight: 600; }}
  input {{ display: block; width: 100%; padding: 12px 14px; margin-top: 6px; background: rgba(0,0,0,.3); border: 1px solid var(--border); border-radius: 8px; color: var(--text); font-family: inherit; font-size: 15px; text-transform: none; letter-spacing: normal; }}
  button {{ background: linear-gradient(135deg, var(--accent), var(--accent2)); color: #0a1420; border: none; padding: 12px 22px; border-radius: 8px; font-weight: 700; cursor: pointer; font-size: 15px; }}
  .muted {{ color: var(--muted); font-size: 14px; }}
  code {{ font-family: 'JetBrains Mono', monospace; color: var(--accent2); }}
  .err {{ background: rgba(248,113,113,.1); border: 1px solid rgba(248,113,113,.32); color: var(--red); padding: 10px 14px; border-radius: 8px; margin: 12px 0; }}
</style></head>
<body><div class='wrap'>{body}</div></body></html>";

        private static string Esc(string s) => WebUtility.HtmlEncode(s ?? "");

        /// <summary>
        /// Decodes an application/x-www-form-urlencoded body. Plus signs become spaces before
        /// unescaping, so a literal plus sent as %2B survives: "agentKey=a%2Bb+c" gives "a+b c".
        /// Keys match case-insensitively, a repeated key keeps its last value, and a pair without
        /// '=' maps to an empty string.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> ParseForm(string body)
        {
            var dict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(body)) return dict;
            foreach (var pair in body.Split('&'))
            {
                if (pair.Length == 0) continue;
                var kv = pair.IndexOf('=');
                var k = kv < 0 ? pair : pair.Substring(0, kv);
                var v = kv < 0 ? "" : pair.Substring(kv + 1);
                dict[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return dict;
        }
    }
}
