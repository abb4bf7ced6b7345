// Stand-in for the Microsoft WebView2 control (Microsoft.Web.WebView2.WinForms/Core), used where the
// real one cannot run (Mono). It renders nothing and shows the page traffic instead: each page prints
// "<seite> GET <pfad> <status> <typ> <bytes>" when fetched and "<seite> <json>" for every message the
// program posts, on standard output. A line "<seite> <json>" on standard input reaches the newest live
// window with that page as a page message; "<seite> GET <pfad?abfrage> [datei]" fetches from it.
// Tests call the same entry, CoreWebView2.Eingabe, and read the lines through CoreWebView2.Zeile.

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString() => "0.0-ersatz";
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
            => new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        public Stream? Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; } = "";
        public string Headers { get; set; } = "";
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; } = "";
    }

    public sealed class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Fertig = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void Complete() => Fertig.TrySetResult(true);
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral? Aufschub;
        public CoreWebView2WebResourceRequest Request { get; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
        public CoreWebView2Deferral GetDeferral() => Aufschub = new CoreWebView2Deferral();
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string text;
        internal CoreWebView2WebMessageReceivedEventArgs(string text) => this.text = text;
        public string TryGetWebMessageAsString() => text;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        static readonly List<CoreWebView2> lebend = new();
        static Thread? leser;
        readonly Control besitzer;
        readonly List<string> filter = new();

        /// <summary>Jede Zeile, die der Ersatz ausgibt (für Tests).</summary>
        public static event Action<string>? Zeile;

        internal CoreWebView2(Control besitzer, CoreWebView2Environment umgebung)
        {
            this.besitzer = besitzer;
            Environment = umgebung;
            lock (lebend) lebend.Add(this);
            besitzer.Disposed += (_, _) => { lock (lebend) lebend.Remove(this); };
            lock (lebend)
                if (leser == null)
                {
                    leser = new Thread(() =>
                    {
                        string? z;
                        while ((z = Console.In.ReadLine()) != null) { try { Eingabe(z).Wait(); } catch { } }
                    }) { IsBackground = true };
                    leser.Start();
                }
        }

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Environment Environment { get; }
        /// <summary>Dateiname der geladenen Seite, z. B. index.html.</summary>
        public string Seite { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext kontext) => filter.Add(uri.TrimEnd('*'));

        static void Drucken(string zeile)
        {
            lock (lebend) Console.Out.WriteLine(zeile);
            Console.Out.Flush();
            Zeile?.Invoke(zeile);
        }

        public void Navigate(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) return;
            Seite = Path.GetFileName(new Uri(uri).AbsolutePath);
            _ = Holen(uri, null).ContinueWith(_ => besitzer.BeginInvoke(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs())));
        }

        public void PostWebMessageAsString(string text) => Drucken(Seite + " " + text);

        /// <summary>Eine Anfrage der Seite: WebResourceRequested auf dem Fenster-Thread, Aufschub abwarten,
        /// Statuszeile ausgeben, den Inhalt auf Wunsch in eine Datei schreiben.</summary>
        async Task<string> Holen(string uri, string? datei)
        {
            var e = new CoreWebView2WebResourceRequestedEventArgs();
            e.Request.Uri = uri;
            if (filter.Any(uri.StartsWith))
            {
                var gerufen = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                besitzer.BeginInvoke(() => { try { WebResourceRequested?.Invoke(this, e); } finally { gerufen.SetResult(true); } });
                await gerufen.Task;
                if (e.Aufschub != null) await e.Aufschub.Fertig.Task;
            }
            var r = e.Response;
            var inhalt = new MemoryStream();
            r?.Content?.CopyTo(inhalt);
            var typ = r?.Headers.Split('\n').FirstOrDefault(h => h.StartsWith("Content-Type: "))?.Substring(14).Split(';')[0] ?? "-";
            var zeile = $"{Seite} GET {new Uri(uri).PathAndQuery.TrimStart('/')} {r?.StatusCode ?? 404} {typ} {inhalt.Length}";
            if (datei != null) File.WriteAllBytes(datei, inhalt.ToArray());
            Drucken(zeile);
            return zeile;
        }

        /// <summary>Eine Eingabezeile wie von der Standardeingabe: "&lt;seite&gt; &lt;json&gt;" oder
        /// "&lt;seite&gt; GET &lt;pfad?abfrage&gt; [datei]". Gibt bei GET die Statuszeile zurück.</summary>
        public static Task<string> Eingabe(string zeile)
        {
            var teile = zeile.Trim().Split(new[] { ' ' }, 2);
            if (teile.Length < 2) return Task.FromResult("");
            CoreWebView2? ziel;
            lock (lebend) ziel = lebend.LastOrDefault(w => w.Seite == teile[0]);
            if (ziel == null) { Drucken(teile[0] + " fehlt"); return Task.FromResult(""); }
            if (teile[1].StartsWith("GET "))
            {
                var g = teile[1].Substring(4).Trim().Split(new[] { ' ' }, 2);
                return ziel.Holen(ziel.filter.FirstOrDefault() + g[0].TrimStart('/'), g.Length > 1 ? g[1] : null);
            }
            ziel.besitzer.BeginInvoke(() => ziel.WebMessageReceived?.Invoke(ziel, new CoreWebView2WebMessageReceivedEventArgs(teile[1])));
            return Task.FromResult("");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? umgebung = null)
        {
            if (!IsHandleCreated) CreateHandle();
            CoreWebView2 ??= new CoreWebView2(this, umgebung ?? new CoreWebView2Environment());
            return Task.CompletedTask;
        }
    }
}
