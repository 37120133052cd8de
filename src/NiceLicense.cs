/*
 * Enforces expiry and activation codes per application. State is kept in an HMAC-signed key=value
 * file in a data folder, and the install date and code are mirrored in the current user's
 * registry. Check is the entry point: it imports codes from a key file, gets state through
 * Current, then either accepts a valid code (queuing a revocation query), accepts a distant expiry
 * (queuing a renewal), or renews synchronously before showing ExpiredForm. Fetch sends a GET to
 * the renewal site and parses key=value lines. The override fields redirect the URL, folder, date
 * and dialogs for scripted checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// Scadenza + attivazione con codice per i programmi del suite (uguale in tutti i programmi).

static class NiceLicense
{
    const string Secret = "LICENSE_SECRET_PLACEHOLDER"; // protezione contro la modifica della data
    const string CodeSecret = "CODE_SECRET_PLACEHOLDER"; // segreto con cui si firmano i codici
    const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"; // niente 0/O/1/I/L
    const int ExpiringSoonDays = 5; // da quanti giorni prima della scadenza si prova il rinnovo subito
    public const string Url = "https://licenze.example/nice-suite/license.php"; // URL pubblico di rinnovo
    public static string UrlOverride;      // per la verifica interna (script)
    public static string DirOverride;      // idem: usa questa cartella invece di %APPDATA%
    public static DateTime? TodayOverride; // idem: data finta
    public static bool Silent;             // idem: niente finestre

    sealed class State
    {
        /// <summary>
        /// LastSeen is the latest date the program has recorded. Check never lets its own "today"
        /// fall below it, so a system date set back doesn't lengthen the remaining days.
        /// </summary>
        public DateTime Install, Expires, LastSeen;
        /// <summary>
        /// Set only by Load (dates parsed and signature matched) and by Save, which sets it to
        /// true.
        /// </summary>
        public bool Valid;
        public string Id = "", Code = ""; // identita' per il rinnovo e per l'attivazione
    }

    // esito di una chiamata al sito di rinnovo
    sealed class Reply
    {
        public bool Ok, Revoked;        // Ok = risposta coerente; Revoked = la chiave e' stata annullata
        public DateTime Expires;
        public string Message = "";     // cosa dice il sito (sospensione o revoca)
    }

    static DateTime Today { get { return TodayOverride ?? DateTime.Today; } }
    static string Dir { get { return DirOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NiceSuite"); } }
    static string FileFor(string app) { return Path.Combine(Dir, app + ".lic"); }
    /// <summary>
    /// Serializes file writes coming from the UI thread and from the work items queued by Check.
    /// </summary>
    static readonly object Gate = new object();

    /// <summary>
    /// Dates are always written in invariant yyyy-MM-dd form, so the file parses the same in any
    /// locale. P is the strict inverse and fails on null, empty or padded-but-wrong text.
    /// </summary>
    static string D(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    static bool P(string s, out DateTime d)
    {
        return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
    }
    // Ultimo giorno del mese successivo.
    public static DateTime EndOfNextMonth(DateTime d)
    {
        // The day of d is ignored. From 15 January, first is 1 March, and subtracting one day
        // gives the last day of February.
        DateTime first = new DateTime(d.Year, d.Month, 1).AddMonths(2); // primo giorno di due mesi dopo
        return first.AddDays(-1);
    }

    static string Hex(byte[] b)
    {
        var sb = new StringBuilder();
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }
    static string Sign(string app, State s)
    {
        // Mixing the app name into the key means a file signed for one program fails the check in
        // another. Fields are joined by "|" in a fixed order, so changing that order or adding a
        // field invalidates every existing file.
        using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret + "|" + app)))
        {
            byte[] data = Encoding.UTF8.GetBytes(D(s.Install) + "|" + D(s.Expires) + "|" + D(s.LastSeen) + "|" + s.Id + "|" + s.Code);
            return Hex(h.ComputeHash(data));
        }
    }

    // ---- codici di attivazione ----
    // Forma: NICE-S-XXXX-XXXX-XXXXXX = ambito(1 car.) + caso(8) + firma(6).
    // scope: D design, P photo, V video, N animator, A tutti i prodotti.
    // Ogni programma accetta i codici con scope A o con la propria lettera.
    static char ScopeOf(string app)
    {
        // Unknown apps get '?', which NormalizeCode can never leave at position 4, so only scope-A
        // codes pass for them.
        switch (app) { case "design": return 'D'; case "photo": return 'P'; case "video": return 'V'; case "animator": return 'N'; default: return '?'; }
    }
    static string CodeMac(string body)
    {
        // The body is the scope letter plus 8 random characters. Each of the first 6 hash bytes is
        // reduced modulo the 31-character alphabet.
        using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(CodeSecret)))
        {
            byte[] hash = h.ComputeHash(Encoding.UTF8.GetBytes(body));
            var sb = new StringBuilder();
            for (int i = 0; i < 6; i++) sb.Append(Alphabet[hash[i] % Alphabet.Length]); // 6 caratteri = oltre 10^8 combinazioni
            return sb.ToString();
        }
    }
    public static string NormalizeCode(string code)
    {
        var sb = new StringBuilder();
        // Uppercases and drops dashes, spaces and any other separators, so typed variants of the
        // same code compare equal.
        foreach (char c in (code ?? "").ToUpperInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }
    public static string FormatCode(string norm)
    {
        // 19 characters = "NICE"(4) + scope(1) + 8 + MAC(6), regrouped as 4-1-4-4-6. Any other
        // length is returned unchanged.
        return norm.Length == 19 ? norm.Substring(0, 4) + "-" + norm.Substring(4, 1) + "-" + norm.Substring(5, 4) + "-" + norm.Substring(9, 4) + "-" + norm.Substring(13) : norm;
    }
    public static bool CodeValidFor(string app, string code)
    {
        string n = NormalizeCode(code);
        if (n.Length != 19 || !n.StartsWith("NICE")) return false;
        char scope = n[4];
        if (scope != 'A' && scope != ScopeOf(app)) return false;
        // Only the 8 random characters are checked against Alphabet. The MAC part must equal
        // CodeMac output, which only draws from Alphabet.
        foreach (char c in n.Substring(5, 8)) if (Alphabet.IndexOf(c) < 0) return false;
        // The MAC covers the scope letter and the body, so changing the scope letter breaks the
        // match.
        return CodeMac(n.Substring(4, 9)) == n.Substring(13);
    }
    public static string MakeCode(char scope)
    {
        byte[] b = new byte[8];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        var sb = new StringBuilder();
        sb.Append(scope);
        foreach (byte x in b) sb.Append(Alphabet[x % Alphabet.Length]);
        string body = sb.ToString();
        // Produces, e.g., NICE-A-XXXX-XXXX-XXXXXX, which CodeValidFor accepts for any app when the
        // scope is A.
        return FormatCode("NICE" + body + CodeMac(body));
    }

    static State Load(string app)
    {
        try
        {
            string f = FileFor(app);
            // A missing file and any read failure both return null, which Current treats as a
            // first run.
            if (!File.Exists(f)) return null;
            var s = new State();
            string sig = "";
            bool dates = true;
            foreach (string line in File.ReadAllLines(f))
            {
                int j = line.IndexOf('=');
                // Skips lines without '=' and lines that begin with '='. Unknown keys are ignored.
                if (j < 1) continue;
                string k = line.Substring(0, j), v = line.Substring(j + 1);
                // &= keeps any unparseable date from being forgotten by later lines.
                if (k == "install") dates &= P(v, out s.Install);
                else if (k == "expires") dates &= P(v, out s.Expires);
                else if (k == "lastseen") dates &= P(v, out s.LastSeen);
                else if (k == "id") s.Id = v.Trim();
                else if (k == "code") s.Code = v.Trim();
                else if (k == "sig") sig = v.Trim();
            }
            // The signature is recomputed from the parsed values, so surrounding whitespace on id,
            // code or sig doesn't matter, but any changed value makes the state invalid.
            s.Valid = dates && sig == Sign(app, s);
            return s;
        }
        catch { return null; }
    }

    static void Save(string app, State s)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                // Marked valid because the file about to be written carries a signature computed
                // from these same values.
                s.Valid = true;
                File.WriteAllText(FileFor(app), "install=" + D(s.Install) + "\r\nexpires=" + D(s.Expires) +
                    "\r\nlastseen=" + D(s.LastSeen) + "\r\nid=" + s.Id + "\r\ncode=" + s.Code + "\r\nsig=" + Sign(app, s) + "\r\n");
            }
        }
        catch { /* la scadenza non puo' essere salvata: non blocchiamo l'utente */ }
        // copia anche nel Registro
        if (DirOverride == null)
        {
            try
            {
                // Only the install date and code are mirrored, and Current falls back to them when
                // the file is missing. Skipped under DirOverride so scripted runs leave the user's
                // registry alone.
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey("Software\\NiceSuite\\" + app))
                {
                    rk.SetValue("Install", D(s.Install));
                    // An empty code removes the value; false suppresses the error if it is already
                    // absent.
                    if (s.Code.Length > 0) rk.SetValue("Code", s.Code); else rk.DeleteValue("Code", false);
                }
            }
            catch { }
        }
    }

    // Data di installazione conservata nel Registro: vale solo se non e' successiva a 'fallback'.
    static DateTime InstallFromRegistry(string app, DateTime fallback)
    {
        if (DirOverride != null) return fallback; // prova esterna con cartella propria: niente Registro
        try
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\NiceSuite\\" + app))
            {
                DateTime d;
                // A stored date is used only if it is not later than fallback. If the file is
                // removed, Current gets the older install date back, and the expiry is computed
                // from it instead of from today.
                if (rk != null && P(rk.GetValue("Install") as string, out d) && d <= fallback) return d;
            }
        }
        catch { }
        return fallback;
    }

    // ---- rinnovo della scadenza dal sito (GET, righe chiave=valore) ----

    // Eventuale codice conservato nel Registro.
    static string CodeFromRegistry(string app)
    {
        if (DirOverride != null) return ""; // prova esterna con cartella propria: niente Registro
        try
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\NiceSuite\\" + app))
            {
                string c = rk == null ? null : rk.GetValue("Code") as string;
                // A code from the registry is re-validated for this app before it is used.
                if (!string.IsNullOrEmpty(c) && CodeValidFor(app, c)) return c;
            }
        }
        catch { }
        return "";
    }

    // Chiama il sito di rinnovo e restituisce esito e scadenza per questo programma;
    // null se il sito non risponde o la risposta non e' riconosciuta.
    static Reply Fetch(string app, string id, string code, int timeoutMs)
    {
        try
        {
            // Enables TLS 1.0–1.2 alongside the runtime defaults; a failure here is ignored.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
            string v = "0";
            // GetEntryAssembly can return null in some hosts; the exception is caught and "0" is
            // sent.
            try { v = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(); } catch { }
            var req = (HttpWebRequest)WebRequest.Create((UrlOverride ?? Url) + "?app=" + Uri.EscapeDataString(app) +
                "&id=" + Uri.EscapeDataString(id) + "&v=" + Uri.EscapeDataString(v) +
                (code.Length > 0 ? "&code=" + Uri.EscapeDataString(NormalizeCode(code)) : ""));
            req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "NiceSuite/" + v; req.Proxy = WebRequest.DefaultWebProxy;
            // Bypasses caches so every call reaches the server.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
            string body;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                body = sr.ReadToEnd();
            string status = "", expires = "", message = "";
            foreach (string line in body.Split('\n'))
            {
                string l = line.Trim();
                int j = l.IndexOf('=');
                if (j < 1) continue;
                string k = l.Substring(0, j).Trim(), val = l.Substring(j + 1).Trim();
                if (k == "status") status = val;
                else if (k == "expires") expires = val;
                else if (k == "message") message = val;
            }
            DateTime d;
            var r = new Reply { Message = message };
            // Expiry set to yesterday, so Check computes negative days and blocks.
            if (status == "disabled") { r.Ok = true; r.Expires = Today.AddDays(-1); return r; } // il programma li blocca subito
            // Uses the server's expiry when it parses, otherwise yesterday.
            if (status == "revoked") { r.Ok = true; r.Revoked = true; if (!P(expires, out r.Expires)) r.Expires = Today.AddDays(-1); return r; }
            // Any other status, or "ok" without a parseable date, falls through to null, just like
            // a network failure.
            if (status == "ok" && P(expires, out d)) { r.Ok = true; r.Expires = d; return r; }
        }
        catch { }
        return null;
    }

    static bool HasLicense(State st, string app)
    {
        // A license needs both a signed, valid file and a code accepted for this app.
        return st != null && st.Valid && st.Code.Length > 0 && CodeValidFor(app, st.Code);
    }

    static State Current(string app)
    {
        DateTime today = Today;
        State s = Load(app);
        if (s == null)
        {
            DateTime install = InstallFromRegistry(app, today);
            // First run. With install on 10 March, expiry is 30 April, and a random id identifies
            // this install to the renewal site.
            s = new State { Install = install, Expires = EndOfNextMonth(install), LastSeen = today, Id = Guid.NewGuid().ToString("N"), Code = CodeFromRegistry(app) };
            Save(app, s);
        }
        else if (!s.Valid)
        {
            // Not saved here. Expiry is yesterday, so Check treats it as expired and its Save
            // rewrites a signed file. The existing id is kept so the server sees the same
            // identity.
            s = new State // file manomesso: scadenza immediata
            {
                Install = s.Install > today ? today : s.Install,
                Expires = today.AddDays(-1),
                LastSeen = today, Id = s.Id.Length > 0 ? s.Id : Guid.NewGuid().ToString("N"), Code = CodeFromRegistry(app)
            };
        }
        return s;
    }

    // Attivazione: accetta un codice valido per questo programma e lo salva.
    public static bool Activate(string app, string code)
    {
        if (!CodeValidFor(app, code)) return false;
        State s = Current(app);
        s.Code = FormatCode(NormalizeCode(code));
        // LastSeen only moves forward.
        s.LastSeen = Today > s.LastSeen ? Today : s.LastSeen;
        Save(app, s);
        return true;
    }

    // ---- schermata a scadenza avvenuta ----

    // Pagina del programma sul sito.
    public static string LandingUrl(string app) { return "https://licenze.example/nice-suite/" + app + "/"; }

    static void OpenLanding(string app)
    {
        try { Process.Start(LandingUrl(app)); } catch { }
    }

    // Un file licenza.key attiva da solo: una riga per volta, cosi' il file puo' portare piu'
    // codici, anche per programmi diversi (uno che non corrisponde a questo programma si salta).
    // Guarda accanto al programma e nella cartella dati.
    static void ActivateFromKeyFile(string app)
    {
        try
        {
            // The program's folder is checked first, then the data folder. The first line that
            // activates stops the search. Every line is also run through Activate, which loads and
            // may save state.
            string[] dirs = { AppDomain.CurrentDomain.BaseDirectory, Dir };
            foreach (string d0 in dirs)
            {
                string f = Path.Combine(d0, "licenza.key");
                if (!File.Exists(f)) continue;
                foreach (string line in File.ReadAllLines(f))
                    if (Activate(app, line)) return;
            }
        }
        catch { }
    }

    sealed class ExpiredForm : Form
    {
        public readonly string App;
        public bool Ok;
        public ExpiredForm(string app, string name)
        {
            App = app; Ok = false;
            Text = name; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(470, 214); TopMost = true;

            var info = new Label { Left = 16, Top = 14, Width = 438, Height = 62,
                Text = name + " e' scaduto.\r\nSi e' aperta la pagina del programma su licenze.example. Se sei collegato a internet puoi riprovare il rinnovo, oppure inserire un codice di licenza." };
            var box = new TextBox { Left = 16, Top = 92, Width = 350, CharacterCasing = CharacterCasing.Upper };
            var ok = new Button { Text = "Attiva codice", Left = 374, Top = 90, Width = 80, Height = 26 };
            var msg = new Label { Left = 16, Top = 124, Width = 438, Height = 36, ForeColor = Color.Firebrick };
            var pag = new Button { Text = "Apri la pagina", Left = 16, Top = 172, Width = 110, Height = 28 };
            var retry = new Button { Text = "Riprova", Left = 268, Top = 172, Width = 90, Height = 28 };
            var exit = new Button { Text = "Esci", Left = 364, Top = 172, Width = 90, Height = 28 };
            ok.Click += delegate
            {
                // Activate has already saved the code. Ok = true makes ShowExpired, and so Check,
                // return true.
                if (NiceLicense.Activate(App, box.Text)) { Ok = true; Close(); }
                else msg.Text = "Codice non valido per questo programma.";
            };
            pag.Click += delegate { OpenLanding(App); };
            retry.Click += delegate
            {
                Cursor = Cursors.WaitCursor;
                // Reloads state from disk on each retry, so the latest saved values are used.
                State s = Current(App);
                Reply r = Fetch(App, s.Id, s.Code, 6000);
                Cursor = Cursors.Default;
                // Renewal counts only if the returned expiry is today or later. A null reply means
                // the site was unreachable; a reply with an old date means it was not renewed.
                if (r != null && r.Ok && r.Expires.Date >= Today.Date)
                { s.Expires = r.Expires; s.LastSeen = Today; Save(App, s); Ok = true; Close(); }
                else msg.Text = r == null ? "Impossibile raggiungere licenze.example: controlla la connessione." : "Il programma non e' stato rinnovato dal sito.";
            };
            exit.Click += delegate { Close(); };
            // Enter triggers activation and Esc closes with Ok still false.
            AcceptButton = ok; CancelButton = exit;
            Controls.AddRange(new Control[] { info, box, ok, msg, pag, retry, exit });
        }
    }

    static bool ShowExpired(string app, string name)
    {
        OpenLanding(app);
        bool result;
        // Ok is read before the form is disposed.
        using (var info = new ExpiredForm(app, name)) { info.ShowDialog(); result = info.Ok; }
        return result;
    }

    public static bool Check(string app, string name)
    {
        try
        {
            ActivateFromKeyFile(app); // un file licenza.key gia' presente attiva subito
            DateTime today = Today;
            State s = Current(app);
            // If the system date is earlier than LastSeen, days are counted from LastSeen.
            if (today < s.LastSeen) today = s.LastSeen;

            if (HasLicense(s, app)) // codice valido per questo programma: niente scadenza
            {
                // a ogni avvio si chiede al sito se la chiave non e' stata annullata:
                // un codice revocato cade come una scadenza
                State lic = s;
                // The revocation query runs in the background, so startup isn't delayed. On
                // revocation, the cleared code and the server's expiry take effect at the next
                // Check, since this one has already returned true.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Reply r = Fetch(app, lic.Id, lic.Code, 8000);
                    if (r != null && r.Ok && r.Revoked)
                    {
                        lic.Code = ""; lic.Expires = r.Expires; lic.LastSeen = today;
                        Save(app, lic);
                    }
                });
                return true;
            }

            int days = (s.Expires.Date - today.Date).TotalDays >= 0
                ? (int)(s.Expires.Date - today.Date).TotalDays : (int)(s.Expires.Date - today.Date).TotalDays; // negativo se scaduto
            // With expiry on the 20th and today the 15th, days = 5, so renewal runs in the
            // background. On the 16th (4 days) the synchronous path below runs.
            if (days >= ExpiringSoonDays)
            {
                // senza internet il programma parte comunque: il rinnovo si fa in sottofondo
                State copy = s;
                // copy is the same object as s. Gate serializes this Save with the one on the next
                // line, and whichever runs last writes its values.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Reply r = Fetch(app, copy.Id, "", 8000);
                    if (r != null && r.Ok) { copy.Expires = r.Expires; copy.LastSeen = today; Save(app, copy); }
                });
                // Saves only when the date has advanced, avoiding a write on every start.
                if (today > s.LastSeen) { s.LastSeen = today; Save(app, s); }
                return true;
            }

            // Manca poco o e' gia' scaduta: prima provo a rinnovare dal sito.
            Reply fresh = Fetch(app, s.Id, "", 5000);
            // The user waits on this call, so it uses a shorter 5-second timeout. days is
            // recomputed from the renewed expiry.
            if (fresh != null && fresh.Ok) { s.Expires = fresh.Expires; s.LastSeen = today; Save(app, s); days = (s.Expires.Date - today.Date).TotalDays >= 0 ? (int)(s.Expires.Date - today.Date).TotalDays : (int)(s.Expires.Date - today.Date).TotalDays; }

            // State is saved before blocking so LastSeen persists. Silent returns false without
            // any window.
            if (days < 0)
            {
                if (today > s.LastSeen) s.LastSeen = today;
                Save(app, s);
                if (Silent) return false;
                return ShowExpired(app, name);
            }
            // Fewer than 5 days left but not yet expired: the program still starts.
            if (today > s.LastSeen) { s.LastSeen = today; Save(app, s); }
            return true;
        }
        catch { return true; } // qualunque errore inatteso non deve bloccare l'utente
    }
}
