/*
 * Holds the client-side rules for sharing skins with a community server, plus a Direct3D helper
 * that draws a colour-transformed image. CommunityRegeln cleans and checks titles, reads an MP4's
 * duration from its movie header, and pre-checks file type, codec, size and length before upload.
 * It also hashes files and turns server states and error codes into user texts and retry delays.
 * The data-contract classes carry the server's status, limits, answers and upload entries;
 * CommunityAntwort.Anzeige falls back to FehlerText when Ok is false. BildShader is used in order:
 * Bereit prepares shaders once, Zwischen returns the intermediate texture, Zeichnen draws it into
 * a target buffer, and Dispose frees everything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DalveVik.Skins
{
    /// <summary>
    /// Alle Zahlen und Texte der Regeln, an einem einzigen Ort.
    /// </summary>
    public static class CommunityRegeln
    {
        /// <summary>Ohne abschließenden Schrägstrich.</summary>
        public const string Basis = "https://community.skins-studio.example";

        /// <summary>
        /// Limits are binary megabytes, so 15 * 1024 * 1024 = 15,728,640 bytes and 95 MiB is
        /// 99,614,720 bytes. The long suffix keeps the product in 64-bit arithmetic. The user texts
        /// in Pruefen call these limits 15 MB and 95 MB.
        /// </summary>
        public const long BildMaxBytes = 15L * 1024 * 1024;
        public const long VideoMaxBytes = 95L * 1024 * 1024;
        public const long VorschauMaxBytes = 1L * 1024 * 1024;
        /// <summary>
        /// Pruefen compares this with milliseconds after multiplying by 1000L, so 120 becomes
        /// 120,000 ms, and a video of exactly that length passes.
        /// </summary>
        public const int VideoMaxSekunden = 120;
        /// <summary>
        /// Title bounds are counted in text elements through StringInfo, not in chars, so a
        /// combined emoji counts once.
        /// </summary>
        public const int TitelMin = 2;
        public const int TitelMax = 60;
        public const int GrundMax = 300;
        public const int VorschauMaxSeite = 1280;

        /// <summary>
        /// Notice shown after a submission; HinweisVorher carries the same message worded for
        /// before submitting.
        /// </summary>
        public const string HinweisPruefung = "Danke! Dein Beitrag wird vor der Veröffentlichung von einem strengen "
            + "KI-Inhaltsfilter geprüft. Das kann eine Weile dauern, deshalb erscheint er nicht sofort.";
        public const string HinweisVorher = "Wird vor der Veröffentlichung von einem strengen KI-Inhaltsfilter "
            + "geprüft. Das kann eine Weile dauern, deshalb erscheint es nicht sofort.";

        public const string TextPausiert =
            "Das Teilen ist gerade pausiert. Bitte versuche es später noch einmal.";

        public const string TextRechte =
            "Ich habe die Rechte an dieser Datei und sie zeigt keine Nacktheit, Gewalt, Hass oder fremde Marken.";

        public const string RegelnUrl = "https://skins-studio.example/skins/community-regeln/";
        public const string DatenschutzUrl = "https://skins-studio.example/datenschutz/#skins-community";

        /// <summary>Unicode-NFC, Steuerzeichen und spitze Klammern raus, Leerraum wie Leerzeichen behandeln,
        /// mehrfache Leerzeichen zusammenziehen, trimmen. Gekürzt wird nach Textelementen, nicht Char um Char.</summary>
        public static string TitelBereinigen(string t)
        {
            StringBuilder sb = new StringBuilder();
            // Null becomes empty. NFC composition runs first, so a letter plus a combining accent
            // becomes one char before filtering and counting.
            string x = (t ?? "").Normalize(NormalizationForm.FormC);
            for (int i = 0; i < x.Length; i++)
            {
                char c = x[i];
                // Control chars below 0x20 (tab and newline included) and DEL are dropped outright
                // rather than turned into spaces, and so are '<' and '>'. Example: "<b>Ok</b>"
                // becomes "bOk/b".
                if (c < 0x20 || c == 0x7f || c == '<' || c == '>') continue;
                // Remaining Unicode whitespace, such as a no-break space, becomes a plain space so
                // the regex below can merge it.
                sb.Append(char.IsWhiteSpace(c) ? ' ' : c);
            }
            // Runs of spaces collapse to one and both ends are trimmed. For example, "Hallo"
            // followed by two no-break spaces and "Welt " gives "Hallo Welt".
            string clean = Regex.Replace(sb.ToString(), " +", " ").Trim();
            TextElementEnumerator e = StringInfo.GetTextElementEnumerator(clean);
            StringBuilder ergebnis = new StringBuilder();
            int n = 0;
            // Copies at most TitelMax text elements, so a surrogate pair or a base letter with its
            // marks is never split; a 70-element title keeps its first 60.
            while (e.MoveNext() && n < TitelMax) { ergebnis.Append(e.GetTextElement()); n++; }
            return ergebnis.ToString();
        }

        /// <summary>Der Pflichttitel. null wenn in Ordnung, sonst der Text dazu.</summary>
        public static string TitelPruefen(string t)
        {
            // The minimum is checked on the cleaned title. Input made only of spaces, control
            // chars or angle brackets therefore counts as 0 and fails, and "a" (1 element) fails
            // too.
            if (new StringInfo(TitelBereinigen(t)).LengthInTextElements < TitelMin)
                return "Bitte gib einen Titel mit mindestens " + TitelMin + " Zeichen ein.";
            // The maximum is measured on the trimmed input, not the cleaned text, so brackets and
            // control chars still count here. Sixty-one elements after trimming give this message.
            if (new StringInfo((t ?? "").Trim()).LengthInTextElements > TitelMax)
                return "Der Titel darf höchstens " + TitelMax + " Zeichen haben.";
            return null;
        }

        /// <summary>
        /// Result of Pruefen. Ok is true only after every check passed. Grund holds the user
        /// message for a rejection. Typ is "bild" or "video" for accepted types and empty
        /// otherwise. AlsPng marks WebP. Kurz is a short tag such as "codec=hevc" or "ok bild
        /// webp-&gt;png".
        /// </summary>
        public sealed class Vorpruefung
        {
            public bool Ok;
            public string Grund = "";
            public string Typ = "";
            public bool AlsPng;
            public string Kurz = "";        // sicher fürs Log
        }

        /// <summary>Liest die Videolänge aus einer MP4-Datei, ohne zusätzliche Software. Liefert 0,
        /// wenn sie sich nicht lesen lässt.</summary>
        public static long Mp4DauerMs(System.IO.Stream s)
        {
            try
            {
                // Walks the top-level boxes from offset 0; each header is a big-endian 32-bit size
                // followed by a four-letter ASCII type. The stream must support Length, Position
                // and seeking. Any exception lands in the empty catch and yields 0.
                long pos = 0, dateiLaenge = s.Length;
                byte[] kopf = new byte[16];
                // At most 4096 top-level boxes are visited, and each header must fit in the
                // remaining file, so a broken size chain ends the loop.
                for (int i = 0; i < 4096 && pos + 8 <= dateiLaenge; i++)
                {
                    s.Position = pos;
                    if (s.Read(kopf, 0, 8) < 8) return 0;
                    // The size is big-endian; the bytes 00 00 00 20 give 32.
                    long groesse = ((long)kopf[0] << 24) | ((long)kopf[1] << 16) | ((long)kopf[2] << 8) | kopf[3];
                    int kopfLen = 8;
                    string typ = Encoding.ASCII.GetString(kopf, 4, 4);
                    // Size 1 means a 64-bit size follows in the next 8 bytes, which makes the
                    // header 16 bytes long. Size 0 means the box runs to the end of the file.
                    if (groesse == 1)
                    {
                        if (s.Read(kopf, 8, 8) < 8) return 0;
                        groesse = 0; for (int j = 8; j < 16; j++) groesse = (groesse << 8) | kopf[j];
                        kopfLen = 16;
                    }
                    else if (groesse == 0) groesse = dateiLaenge - pos;
                    // A size smaller than its own header would not move pos forward, so parsing
                    // stops with 0.
                    if (groesse < kopfLen) return 0;
                    if (typ == "moov")
                    {
                        // Inside moov, the child boxes between the header end and pos + groesse
                        // are scanned. Only 32-bit child sizes are read, and a child smaller than
                        // 8 bytes stops with 0.
                        long ende = pos + groesse, sp = pos + kopfLen;
                        while (sp + 8 <= ende)
                        {
                            s.Position = sp;
                            if (s.Read(kopf, 0, 8) < 8) return 0;
                            long g = ((long)kopf[0] << 24) | ((long)kopf[1] << 16) | ((long)kopf[2] << 8) | kopf[3];
                            string t = Encoding.ASCII.GetString(kopf, 4, 4);
                            if (t == "mvhd")
                            {
                                // Reads the first 32 bytes of the mvhd body: one version byte and
                                // three flag bytes, then creation and modification times (4 bytes
                                // each in version 0, 8 in version 1), then timescale and duration.
                                byte[] m = new byte[32];
                                if (s.Read(m, 0, 32) < 32) return 0;
                                long version = m[0];
                                long timescale, dauer;
                                // In version 1 the timescale sits at offset 20 and a 64-bit
                                // duration at 24; in version 0 the timescale is at 12 and a 32-bit
                                // duration at 16.
                                if (version == 1) { timescale = U32(m, 20); dauer = (U32(m, 24) << 32) | U32(m, 28); }
                                else { timescale = U32(m, 12); dauer = U32(m, 16); }
                                // Converts ticks to milliseconds through double; timescale 600
                                // with duration 72,000 gives 120,000 ms. A zero timescale yields
                                // 0, which Pruefen rejects as unreadable.
                                return timescale > 0 ? (long)(dauer * 1000.0 / timescale) : 0;
                            }
                            if (g < 8) return 0;
                            sp += g;
                        }
                        // The first moov decides: if it holds no mvhd, the result is 0 and no
                        // later box is tried.
                        return 0;
                    }
                    pos += groesse;
                }
            }
            catch { }
            return 0;
        }
        /// <summary>
        /// Reads an unsigned big-endian 32-bit value into a long, so values above int.MaxValue stay
        /// positive.
        /// </summary>
        static long U32(byte[] b, int o)
        {
            return ((long)b[o] << 24) | ((long)b[o + 1] << 16) | ((long)b[o + 2] << 8) | b[o + 3];
        }

        /// <summary>Prüft Art, Dauer und Größe vor dem Hochladen.</summary>
        public static Vorpruefung Pruefen(string art, string codec, long bytes, long dauerMs)
        {
            Vorpruefung v = new Vorpruefung();
            // art is compared exactly, so only the lowercase extension without a dot matches;
            // "JPG" or ".jpg" falls to default.
            switch (art)
            {
                case "jpg": case "png": v.Typ = "bild"; break;
                // WebP is accepted as an image but flagged AlsPng, and the image size check below
                // does not apply to it.
                case "webp": v.Typ = "bild"; v.AlsPng = true; break;
                case "mp4": v.Typ = "video"; break;
                // WebM and unknown types return at once with Ok false and an empty Typ. Kurz
                // records the cause.
                case "webm": v.Grund = "WebM-Videos können nicht geteilt werden. Bitte als MP4 (H.264) speichern."; v.Kurz = "webm"; return v;
                default: v.Grund = "Dieser Dateityp kann nicht geteilt werden. Erlaubt sind JPG, PNG, WebP und MP4 (H.264)."; v.Kurz = "art=" + art; return v;
            }
            if (v.Typ == "video")
            {
                // Only the exact string "h264" passes. "hevc" gets its own message, and anything
                // else, null included, gets the generic one.
                if (codec != "h264")
                {
                    v.Grund = (codec == "hevc")
                        ? "HEVC-Videos können noch nicht geteilt werden. Bitte als MP4 (H.264) speichern."
                        : "Nur H.264-Videos können geteilt werden. Bitte als MP4 (H.264) speichern.";
                    v.Kurz = "codec=" + codec; return v;
                }
                // Checks run in the order size, readable length, duration, and the first failure
                // decides the message. For example, 100,000,000 bytes exceed 99,614,720 and report
                // size even if the length is also too long.
                if (bytes > VideoMaxBytes) { v.Grund = "Das Video ist größer als 95 MB und kann nicht geteilt werden."; v.Kurz = "zu-gross"; return v; }
                // Zero or less is what Mp4DauerMs returns when it cannot read the file, so an
                // unreadable length blocks sharing.
                if (dauerMs <= 0) { v.Grund = "Die Videolänge ließ sich nicht lesen."; v.Kurz = "dauer?"; return v; }
                if (dauerMs > VideoMaxSekunden * 1000L) { v.Grund = "Das Video ist länger als " + VideoMaxSekunden + " Sekunden und kann nicht geteilt werden."; v.Kurz = "zu-lang"; return v; }
            }
            else
            {
                // Applies to JPG and PNG only. For example, 16,000,000 bytes exceed 15,728,640 and
                // are rejected.
                if (!v.AlsPng && bytes > BildMaxBytes) { v.Grund = "Das Bild ist größer als 15 MB und kann nicht geteilt werden."; v.Kurz = "zu-gross"; return v; }
            }
            v.Ok = true;
            // Kurz reads, for example, "ok video" or "ok bild webp->png".
            v.Kurz = "ok " + v.Typ + (v.AlsPng ? " webp->png" : "");
            return v;
        }

        public static string Sha256Hex(Stream s)
        {
            using (SHA256 h = SHA256.Create())
            {
                // Rewinds first so the whole stream is hashed regardless of earlier reads, and
                // again afterwards so the caller can read it from the start; the stream must be
                // seekable. The result is 64 lowercase hex digits.
                s.Position = 0;
                byte[] b = h.ComputeHash(s);
                s.Position = 0;
                return string.Concat(b.Select(x => x.ToString("x2")));
            }
        }

        /// <summary>Der sachliche Text zum jeweiligen Stand, ganz ohne Schuldzuweisung.</summary>
        public static string Badge(string status, string grund)
        {
            // Several internal states share one text. "fehler" is shown as still under review,
            // matching Offen, which keeps it among the open states.
            switch (status)
            {
                case "pruefen": case "moderation": case "video_job": case "fehler":
                    return "Wird geprüft";
                case "freigabe_offen": return "Wartet auf Freigabe";
                case "oeffentlich": return "In der Community sichtbar";
                case "versteckt": return "Vorübergehend ausgeblendet";
                case "abgelehnt": case "abgelehnt_auto": case "abgelehnt_technik":
                    // Rejections and removals append the reason only when it has visible text, as
                    // in "Abgelehnt: Logo". Unknown states are shown raw, and null or empty ones
                    // as "Unbekannt".
                    return "Abgelehnt" + (string.IsNullOrWhiteSpace(grund) ? "" : ": " + grund);
                case "entfernt":
                    return "Entfernt" + (string.IsNullOrWhiteSpace(grund) ? "" : ": " + grund);
                case "zurueckgezogen": return "Zurückgezogen";
                default: return string.IsNullOrEmpty(status) ? "Unbekannt" : status;
            }
        }

        /// <summary>Solange Beiträge liegen, prüft der Client im Hintergrund nach.</summary>
        public static bool Offen(string status)
        {
            // True for exactly the states Badge shows as under review or awaiting approval. Final
            // states such as oeffentlich, abgelehnt or entfernt return false.
            return status == "pruefen" || status == "moderation" || status == "video_job"
                || status == "freigabe_offen" || status == "fehler";
        }

        /// <summary>Sekunden bis zum nächsten erlaubten Versuch, 0 heißt: nicht nochmal. Nur nach dem
        /// allerersten Scheitern wird nach 60 Sekunden nochmal probiert; die Pause (503 mit
        /// fehler=pausiert) wird nie wiederholt.</summary>
        public static int WiederholenNachSekunden(int status, string fehler, int versuch)
        {
            // Only versuch 0 can yield a delay. A 502 with versuch 0 gives 60; the same with
            // versuch 1 gives 0.
            if (versuch >= 1) return 0;
            // The pause answer is excluded before the general 503 rule below matches it.
            if (status == 503 && fehler == "pausiert") return 0;
            // Status 0 is grouped with the gateway errors, and FehlerText reports it as the server
            // being unreachable. Other codes, such as 429 or 401, give 0.
            if (status == 503 || status == 502 || status == 504 || status == 0) return 60;
            return 0;
        }

        public static string FehlerText(int status, string fehler, string text)
        {
            // The server's pause text wins, falling back to TextPausiert when it is blank. In
            // every other case, a non-blank server text takes precedence over the built-in
            // messages below.
            if (status == 503 && fehler == "pausiert") return string.IsNullOrWhiteSpace(text) ? TextPausiert : text;
            if (!string.IsNullOrWhiteSpace(text)) return text;
            if (status == 0) return "Der Community-Server ist gerade nicht erreichbar. Bitte prüfe die Internetverbindung.";
            if (status == 429) return "Gerade sind zu viele Anfragen unterwegs. Bitte versuche es später noch einmal.";
            if (status == 503) return "Die Community ist gerade ausgelastet. Bitte versuche es später noch einmal.";
            if (status == 401) return "Die Anmeldung bei der Community ist abgelaufen. Bitte noch einmal versuchen.";
            // The fallback names the status, e.g. "(Fehler 500)".
            return "Das hat leider nicht geklappt (Fehler " + status + ").";
        }
    }

    [DataContract]
    public sealed class CommunityGrenzen
    {
        /// <summary>
        /// The members are private and nullable so that a missing key deserializes to null, which
        /// the public getters turn into 0.
        /// </summary>
        [DataMember(Name = "bild_mb")] int? bildMb;
        [DataMember(Name = "video_mb")] int? videoMb;
        [DataMember(Name = "video_sek")] int? videoSek;
        [DataMember(Name = "pro_tag")] int? proTag;
        public int BildMb { get { return bildMb ?? 0; } }
        public int VideoMb { get { return videoMb ?? 0; } }
        public int VideoSek { get { return videoSek ?? 0; } }
        public int ProTag { get { return proTag ?? 0; } }
    }

    /// <summary>
    /// Members map to the server's keys by DataMember name; Grenzen stays null when its key is
    /// absent.
    /// </summary>
    [DataContract]
    public sealed class CommunityStatus
    {
        [DataMember(Name = "ok")] public bool Ok;
        [DataMember(Name = "teilen")] public bool Teilen;
        [DataMember(Name = "text")] public string Text;
        [DataMember(Name = "hinweis_pruefung")] public string HinweisPruefung;
        [DataMember(Name = "grenzen")] public CommunityGrenzen Grenzen;
    }

    /// <summary>
    /// Members absent from an answer keep their defaults: null references and false for Ok.
    /// </summary>
    [DataContract]
    public sealed class CommunityAntwort
    {
        [DataMember(Name = "ok")] public bool Ok;
        [DataMember(Name = "fehler")] public string Fehler;
        [DataMember(Name = "text")] public string Text;
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "status")] public string Status;
        [DataMember(Name = "status_text")] public string StatusText;
        [DataMember(Name = "hinweis")] public string Hinweis;
        [DataMember(Name = "install_id")] public string InstallId;
        [DataMember(Name = "token")] public string Token;
        [DataMember(Name = "item")] public CommunityUpload Item;
        [DataMember(Name = "items")] public List<CommunityUpload> Items;
        /// <summary>
        /// Not a data member, so the code that received the answer must set the HTTP status;
        /// Anzeige passes it to FehlerText.
        /// </summary>
        public int HttpStatus;

        /// <summary>
        /// On success shows Hinweis, else Text, else an empty string. On failure it delegates to
        /// FehlerText, so a 503 with Fehler "pausiert" and no text shows TextPausiert.
        /// </summary>
        public string Anzeige { get { return Ok ? (Hinweis ?? Text ?? "") : CommunityRegeln.FehlerText(HttpStatus, Fehler, Text); } }
    }

    [DataContract]
    public sealed class CommunityUpload
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "typ")] public string Typ;
        [DataMember(Name = "titel")] public string Titel;
        [DataMember(Name = "status")] public string Status;
        [DataMember(Name = "status_text")] public string StatusText;
        [DataMember(Name = "grund")] public string Grund;
        [DataMember(Name = "hinweis")] public string Hinweis;
        /// <summary>
        /// Private and nullable, so a missing value reads as 0 through Erstellt.
        /// </summary>
        [DataMember(Name = "erstellt")] long? erstellt;
        [DataMember(Name = "eltern")] public string Eltern;
        public long Erstellt { get { return erstellt ?? 0; } }
    }

    /// <summary>
    /// Zeichnet das Skin-Bild aus einem Zwischenbild mit einem eigenen Farb-Shader in einen Puffer des Spiels.
    /// </summary>
    public sealed class BildShader : IDisposable
    {
        /// <summary>
        /// The vertex shader builds one triangle from SV_VertexID without a vertex buffer. Ids 0, 1
        /// and 2 give t = (0,0), (2,0) and (0,2), which map to clip positions (-1,1), (3,1) and
        /// (-1,-3) and cover the whole viewport. Texture coordinates are t scaled by U.xy and
        /// shifted by U.zw. The pixel shader applies rows R0 to R2 to (r,g,b,1), clamps to 0..1 and
        /// writes alpha 1, ignoring source alpha.
        /// </summary>
        const string Hlsl =
            "\ncbuffer C : register(b0) { float4 R0; float4 R1; float4 R2; float4 U; };\n"
            + "Texture2D T : register(t0);\n"
            + "SamplerState S : register(s0);\n"
            + "struct V { float4 p : SV_Position; float2 t : TEXCOORD0; };\n"
            + "V vs(uint id : SV_VertexID)\n"
            + "{\n"
            + "    V o;\n"
            + "    float2 t = float2((id << 1) & 2, id & 2);\n"
            + "    o.p = float4(t * float2(2, -2) + float2(-1, 1), 0, 1);\n"
            + "    o.t = t * U.xy + U.zw;\n"
            + "    return o;\n"
            + "}\n"
            + "float4 ps(V i) : SV_Target\n"
            + "{\n"
            + "    float4 c = float4(T.Sample(S, i.t).rgb, 1);\n"
            + "    return float4(saturate(float3(dot(R0, c), dot(R1, c), dot(R2, c))), 1);\n"
            + "}";

        /// <summary>
        /// Device and context are stored as given; Dispose does not release them.
        /// </summary>
        readonly IntPtr dev;
        readonly IntPtr ctx;
        /// <summary>
        /// Bereit creates the shaders, sampler and constant buffer. Zwischen sets zwischen, srv, zw
        /// and zh: the intermediate texture, its view and its current size.
        /// </summary>
        IntPtr vs, ps, samp, cbuf;
        IntPtr zwischen, srv;
        int zw, zh;
        /// <summary>
        /// versucht makes Bereit run its work only once; ok records whether that succeeded and
        /// gates Zeichnen.
        /// </summary>
        bool versucht, ok;

        /// <summary>Stand der Vorbereitung, fürs Log.</summary>
        public string Grund = "nicht-versucht";
        /// <summary>
        /// Counts successful Zeichnen calls.
        /// </summary>
        public int Gezeichnet;
        bool fehlerGeloggt;

        /// <summary>
        /// RGBA clear colour used when Zeichnen is asked to clear first.
        /// </summary>
        static readonly float[] Rand = { 0.03137255f, 0.047058824f, 0.0627451f, 1f };

        public BildShader(IntPtr device, IntPtr context) { dev = device; ctx = context; }

        /// <summary>
        /// Compiles HLSL from a string at runtime. The returned code and error blobs are COM
        /// objects that must be released.
        /// </summary>
        [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)]
        static extern int D3DCompile([MarshalAs(UnmanagedType.LPStr)] string src, IntPtr len, string name, IntPtr defines, IntPtr include, string entry, string target, uint f1, uint f2, out IntPtr code, out IntPtr errors);

        /// <summary>
        /// Reads the vtable pointer at the start of a COM object, then the function pointer in slot
        /// i.
        /// </summary>
        static IntPtr Slot(IntPtr com, int i)
        {
            return Marshal.ReadIntPtr(Marshal.ReadIntPtr(com), i * IntPtr.Size);
        }
        /// <summary>
        /// Wraps slot i as a delegate of type T, called with the object itself as first argument.
        /// Each slot index used in this class must match the delegate signature it is paired with.
        /// </summary>
        static T F<T>(IntPtr com, int i) where T : class
        {
            return (T)(object)Marshal.GetDelegateForFunctionPointer(Slot(com, i), typeof(T));
        }

        /// <summary>
        /// Kompiliert die Shader und legt Sampler und Konstantenpuffer an. Nur beim ersten Aufruf.
        /// </summary>
        public bool Bereit()
        {
            // Later calls return the cached result, even after a failure or Dispose, so
            // preparation is never retried.
            if (versucht) return ok;
            versucht = true;
            // This return happens before the try, so no log line is written for a missing device
            // or context.
            if (dev == IntPtr.Zero || ctx == IntPtr.Zero) { Grund = "kein-geraet"; return false; }
            try
            {
                IntPtr blobV, blobP; string f;
                // Both entry points are compiled from the same source for model 4_0. On failure,
                // Grund gets the stage name plus the compiler's hr and message.
                if ((blobV = Kompilieren("vs", "vs_4_0", out f)) == IntPtr.Zero) { Grund = "vs " + f; return false; }
                try
                {
                    if ((blobP = Kompilieren("ps", "ps_4_0", out f)) == IntPtr.Zero) { Grund = "ps " + f; return false; }
                    try
                    {
                        // Blob slots 3 and 4 supply the bytecode pointer and length. The blobs are
                        // needed only until the shaders exist, so the nested finally blocks
                        // release them even on an early return.
                        int hr = F<CreateSh>(dev, 12)(dev, F<BlobPtr>(blobV, 3)(blobV), F<BlobPtr>(blobV, 4)(blobV), IntPtr.Zero, out vs);
                        if (hr < 0) { Grund = "CreateVertexShader hr=0x" + hr.ToString("X8"); return false; }
                        hr = F<CreateSh>(dev, 15)(dev, F<BlobPtr>(blobP, 3)(blobP), F<BlobPtr>(blobP, 4)(blobP), IntPtr.Zero, out ps);
                        if (hr < 0) { Grund = "CreatePixelShader hr=0x" + hr.ToString("X8"); return false; }
                    }
                    finally { Marshal.Release(blobP); }
                }
                finally { Marshal.Release(blobV); }

                SampDesc sd = new SampDesc { Filter = 0x15, U = 3, V = 3, W = 3, Aniso = 1, Cmp = 1, MaxLod = 3.4028235e38f };
                int hr2 = F<CreateSamp>(dev, 23)(dev, ref sd, out samp);
                if (hr2 < 0) { Grund = "CreateSamplerState hr=0x" + hr2.ToString("X8"); return false; }
                // 64 bytes hold cbuffer C, which is four float4 values (R0 to R2 and U) that
                // Zeichnen fills.
                BufDesc bd = new BufDesc { Bytes = 64, Bind = 4 };
                hr2 = F<CreateBuf>(dev, 3)(dev, ref bd, IntPtr.Zero, out cbuf);
                if (hr2 < 0) { Grund = "CreateBuffer hr=0x" + hr2.ToString("X8"); return false; }
                // ok is set only once every object exists. A failure midway leaves the objects
                // created so far in their fields until Dispose frees them.
                ok = true;
                Grund = "bereit";
                return true;
            }
            catch (Exception e)
            {
                // Exceptions, such as a DllNotFoundException for the compiler library, are caught
                // and their type and message kept. The finally then logs the outcome whenever the
                // try was entered.
                Grund = e.GetType().Name + " " + e.Message;
                return false;
            }
            finally { Log.Schreiben("FARBE shader=" + (ok ? "bereit" : "nein") + " grund=" + Grund + " modell=4_0 eigener-shader=ja"); }
        }

        static IntPtr Kompilieren(string einstieg, string ziel, out string grund)
        {
            IntPtr code, err;
            // Passes the length in chars, which equals the ANSI byte length because the HLSL text
            // is plain ASCII.
            int hr = D3DCompile(Hlsl, (IntPtr)Hlsl.Length, "dalvevik-bild", IntPtr.Zero, IntPtr.Zero, einstieg, ziel, (1u << 15), 0, out code, out err);
            // grund always starts with the hr; any compiler message is appended on the same line,
            // with line breaks replaced by spaces.
            grund = "hr=0x" + hr.ToString("X8");
            if (err != IntPtr.Zero)
            {
                try { grund += " " + (Marshal.PtrToStringAnsi(F<BlobPtr>(err, 3)(err)) ?? "").Replace('\n', ' ').Replace('\r', ' '); } catch { }
                Marshal.Release(err);
            }
            // On failure, any partial code blob is released and Zero returned. On success, the
            // caller owns the blob.
            if (hr < 0)
            {
                if (code != IntPtr.Zero) Marshal.Release(code);
                return IntPtr.Zero;
            }
            return code;
        }

        /// <summary>
        /// Zwischenbild neu anlegen, nur wenn sich die Größe geändert hat.
        /// </summary>
        public IntPtr Zwischen(int w, int h)
        {
            // Clamps both sides to 1..8192, so 0x720 becomes 1x720 and 10000x600 becomes 8192x600.
            // An unchanged size returns the existing texture without a new allocation.
            w = Math.Max(1, Math.Min(8192, w));
            h = Math.Max(1, Math.Min(8192, h));
            if (zwischen != IntPtr.Zero && w == zw && h == zh) return zwischen;
            // The view is freed before its texture, and both are recreated together.
            Frei(ref srv);
            Frei(ref zwischen);

            // A single-mip, non-multisampled texture with default usage and no CPU access; format
            // and bind flags are fixed here.
            TexDesc td = new TexDesc
            {
                W = (uint)w, H = (uint)h, Mips = 1, Array = 1,
                Format = 87, SampleCount = 1, Usage = 0, Bind = 0x28, Cpu = 0, Misc = 0,
            };
            int hr = F<CreateTex>(dev, 5)(dev, ref td, IntPtr.Zero, out zwischen);
            // On failure zw and zh keep the old size, but zwischen is Zero, so the next call
            // retries instead of returning a cached handle.
            if (hr < 0 || zwischen == IntPtr.Zero)
            {
                Fehler("CreateTexture2D " + w + "x" + h + " hr=0x" + hr.ToString("X8"));
                zwischen = IntPtr.Zero;
                return IntPtr.Zero;
            }
            // If the view fails, the new texture is released too, leaving no half-built pair;
            // Zeichnen refuses to draw while srv is Zero.
            hr = F<CreateView>(dev, 7)(dev, zwischen, IntPtr.Zero, out srv);
            if (hr < 0 || srv == IntPtr.Zero)
            {
                Fehler("CreateShaderResourceView hr=0x" + hr.ToString("X8"));
                Frei(ref zwischen);
                return IntPtr.Zero;
            }
            // The size is stored only after both objects exist.
            zw = w; zh = h;
            Log.Schreiben("FARBE zwischentextur " + w + "x" + h + " format=bgra8");
            return zwischen;
        }


        /// <summary>
        /// Field order must match the native viewport layout, because the struct is passed by ref
        /// to the context.
        /// </summary>
        public struct Viewport { public float X, Y, W, H, MinD, MaxD; }

        /// <summary>
        /// Zeichnet das Zwischenbild in den Puffer, auf Wunsch vorher geleert.
        /// </summary>
        /// <returns>0 oder ein negativer hr-Wert; die Wiedergabekette läuft bei Fehler unverändert weiter.</returns>
        public int Zeichnen(IntPtr puffer, Viewport vp, bool leeren, float[] matrix, float[] uv)
        {
            // Needs a successful Bereit and a current view from Zwischen.
            if (!ok || srv == IntPtr.Zero) return unchecked((int)0x80004005); // E_FAIL

            IntPtr rtv;
            // A render-target view for the given buffer is created on every call and released in
            // finally, so the class keeps no reference to the buffer.
            int hr = F<CreateView>(dev, 9)(dev, puffer, IntPtr.Zero, out rtv);
            if (hr < 0 || rtv == IntPtr.Zero)
            {
                Fehler("CreateRenderTargetView hr=0x" + hr.ToString("X8"));
                return hr < 0 ? hr : unchecked((int)0x80004005);
            }

            IntPtr geschuetzt = IntPtr.Zero;
            Guid mt = NativeMf.Multithread;
            // If the device offers the interface with the NativeMf.Multithread id, slot 3 is
            // called before drawing and slot 4 in finally, so the two stay paired even when
            // drawing throws. Without it both calls are skipped.
            if (Marshal.QueryInterface(dev, ref mt, out geschuetzt) < 0) geschuetzt = IntPtr.Zero;
            try
            {
                if (geschuetzt != IntPtr.Zero) F<NoArg>(geschuetzt, 3)(geschuetzt);

                // Packs 12 matrix floats, then 4 uv floats, into the 16-float buffer. A matrix
                // shorter than 12 or a uv shorter than 4 makes Array.Copy throw, which the catch
                // turns into E_FAIL.
                float[] cb = new float[16];
                Array.Copy(matrix, 0, cb, 0, 12);
                Array.Copy(uv, 0, cb, 12, 4);
                F<Update>(ctx, 48)(ctx, cbuf, 0, IntPtr.Zero, cb, 0, 0);

                if (leeren) F<Clear>(ctx, 50)(ctx, rtv, Rand);
                // Binds target, pipeline state, viewport, shaders and resources through context
                // slots before the draw. The previous state of these slots is not saved or
                // restored.
                F<SetRt>(ctx, 33)(ctx, 1, new[] { rtv }, IntPtr.Zero);
                F<SetBlend>(ctx, 35)(ctx, IntPtr.Zero, new float[4], 0xffffffff);
                F<SetDepth>(ctx, 36)(ctx, IntPtr.Zero, 0);
                F<SetPtr>(ctx, 43)(ctx, IntPtr.Zero);
                F<SetVp>(ctx, 44)(ctx, 1, ref vp);
                F<SetPtr>(ctx, 17)(ctx, IntPtr.Zero);
                F<SetUint>(ctx, 24)(ctx, 4);
                F<SetShader>(ctx, 11)(ctx, vs, IntPtr.Zero, 0);
                F<SetShader>(ctx, 23)(ctx, IntPtr.Zero, IntPtr.Zero, 0);
                F<SetShader>(ctx, 9)(ctx, ps, IntPtr.Zero, 0);
                F<SetViews>(ctx, 8)(ctx, 0, 1, new[] { srv });
                F<SetViews>(ctx, 10)(ctx, 0, 1, new[] { samp });
                F<SetViews>(ctx, 16)(ctx, 0, 1, new[] { cbuf });
                F<SetViews>(ctx, 7)(ctx, 0, 1, new[] { cbuf });
                // Three vertices without a vertex buffer; the vertex shader derives the covering
                // triangle from the ids.
                F<DrawFn>(ctx, 13)(ctx, 3, 0);
                // Afterwards the texture slot and the render target are unbound, so neither the
                // intermediate texture nor the caller's buffer stays bound.
                F<SetViews>(ctx, 8)(ctx, 0, 1, new IntPtr[] { IntPtr.Zero });
                F<SetRt>(ctx, 33)(ctx, 0, null, IntPtr.Zero);
                Gezeichnet++;
                return 0;
            }
            catch (Exception e)
            {
                Fehler("zeichnen " + e.GetType().Name);
                return unchecked((int)0x80004005);
            }
            finally
            {
                if (geschuetzt != IntPtr.Zero)
                {
                    try { F<NoArg>(geschuetzt, 4)(geschuetzt); } catch { }
                    Marshal.Release(geschuetzt);
                }
                // rtv cannot be Zero here, because of the early return above.
                Marshal.Release(rtv);
            }
        }

        /// <summary>
        /// Logs only the first error text and drops later ones for the life of the instance.
        /// </summary>
        void Fehler(string t)
        {
            if (fehlerGeloggt) return;
            fehlerGeloggt = true;
            Log.Schreiben("FARBE fehler " + t);
        }

        /// <summary>
        /// Releases and then zeroes the pointer, so repeated calls do nothing more. Exceptions from
        /// Release are swallowed.
        /// </summary>
        static void Frei(ref IntPtr p)
        {
            if (p != IntPtr.Zero)
            {
                try { Marshal.Release(p); } catch { }
                p = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            // Views are freed before their resources. With ok false Zeichnen fails, and because
            // versucht stays true Bereit will not rebuild, so the instance cannot be reused.
            Frei(ref srv); Frei(ref zwischen);
            Frei(ref cbuf); Frei(ref samp); Frei(ref ps); Frei(ref vs);
            ok = false;
            zw = zh = 0;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr BlobPtr(IntPtr p);

        /// <summary>
        /// Sequential layouts must mirror the native descriptors field by field; members left unset
        /// stay 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BufDesc { public uint Bytes, Usage, Bind, Cpu, Misc, Stride; }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void Clear(IntPtr self, IntPtr rtv, [MarshalAs(UnmanagedType.LPArray, SizeConst = 4)] float[] farbe);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CreateBuf(IntPtr self, ref BufDesc d, IntPtr init, out IntPtr buf);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CreateSamp(IntPtr self, ref SampDesc d, out IntPtr s);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CreateSh(IntPtr self, IntPtr code, IntPtr len, IntPtr link, out IntPtr sh);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CreateTex(IntPtr self, ref TexDesc d, IntPtr init, out IntPtr tex);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CreateView(IntPtr self, IntPtr res, IntPtr desc, out IntPtr view);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void DrawFn(IntPtr self, uint n, uint start);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void NoArg(IntPtr self);
        /// <summary>
        /// Sampler descriptor; the four B floats hold the border colour and stay 0 here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SampDesc { public uint Filter, U, V, W; public float Bias; public uint Aniso, Cmp; public float B0, B1, B2, B3, MinLod, MaxLod; }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void SetBlend(IntPtr self, IntPtr st, [MarshalAs(UnmanagedType.LPArray, SizeConst = 4)] float[] f, uint mask);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void SetDepth(IntPtr self, IntPtr st, uint r);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void SetPtr(IntPtr self, IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void SetRt(IntPtr self, uint n, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] rtv, IntPtr dsv);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void SetShader(IntPtr self, IntPtr sh, IntPtr inst, uint n);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void SetUint(IntPtr self, uint v);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void SetViews(IntPtr self, uint start, uint n, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] v);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void SetVp(IntPtr self, uint n, ref Viewport vp);
        /// <summary>
        /// Texture descriptor; SampleQuality is never set and stays 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct TexDesc { public uint W, H, Mips, Array, Format, SampleCount, SampleQuality, Usage, Bind, Cpu, Misc; }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void Update(IntPtr self, IntPtr res, uint sub, IntPtr box, [MarshalAs(UnmanagedType.LPArray)] float[] data, uint row, uint depth);
    }
}
