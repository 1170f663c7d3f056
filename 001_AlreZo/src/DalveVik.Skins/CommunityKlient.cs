/*
 * Client for a community gallery web API: it registers the install to get a bearer token, uploads
 * files with retries, lists the gallery and the user's own uploads, withdraws and reports items,
 * and deletes the install's data. Every request goes through Senden, which returns a raw status
 * and body pair; Antwort or Lesen then turn that pair into objects. The token is read lazily from
 * a file through the Entschuetzen delegate, cached in a field, and saved through Schuetzen. A
 * local JSON list of the user's uploads is kept in step with server results. CrashMerker computes
 * the next video marker from an event, and SymbolStand is a plain serializable record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DalveVik.Skins
{
    /// <summary>
    /// One gallery item parsed from JSON; the numeric members are private nullables, so a missing
    /// key reads as zero through the matching property.
    /// </summary>
    [DataContract]
    public sealed class CommunityEintrag
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "typ")] public string Typ;
        [DataMember(Name = "titel")] public string Titel;
        [DataMember(Name = "format")] public string Format;
        [DataMember(Name = "breite")] private int? breite;
        [DataMember(Name = "hoehe")] private int? hoehe;
        [DataMember(Name = "dauer_ms")] private long? dauerMs;
        [DataMember(Name = "bytes")] private long? bytes;
        [DataMember(Name = "freigegeben")] private long? freigegeben;
        [DataMember(Name = "datei")] public string Datei;
        [DataMember(Name = "vorschau")] public string Vorschau;

        public int Breite { get { return breite ?? 0; } }

        public int Hoehe { get { return hoehe ?? 0; } }

        public long DauerMs { get { return dauerMs ?? 0L; } }

        public long Bytes { get { return bytes ?? 0L; } }

        public long Freigegeben { get { return freigegeben ?? 0L; } }

        /// <summary>
        /// "png" gives ".png" and "mp4" gives ".mp4"; any other format, including null, falls back
        /// to ".jpg".
        /// </summary>
        public string Endung { get { return Format == "png" ? ".png" : (Format == "mp4" ? ".mp4" : ".jpg"); } }
    }

    [DataContract]
    public sealed class CommunityListe
    {
        [DataMember(Name = "ok")] public bool Ok;
        /// <summary>
        /// Deserialization does not run field initializers, so a body without "items" can still
        /// leave this null; Galerie checks for that.
        /// </summary>
        [DataMember(Name = "items")] public List<CommunityEintrag> Items = new List<CommunityEintrag>();
        [DataMember(Name = "weiter")] public long? Weiter;
        /// <summary>
        /// These three members are not data members; Galerie fills them after parsing.
        /// </summary>
        public int HttpStatus;
        public string Fehler;
        public string Text;
    }

    /// <summary>
    /// A locally remembered upload; Am holds local time in the sortable "s" pattern, written by
    /// Merken.
    /// </summary>
    [DataContract]
    public sealed class CommunityMerker
    {
        [DataMember] public string Id;
        [DataMember] public string Schluessel;
        [DataMember] public string Titel;
        [DataMember] public string Am;
        [DataMember] public string Status;
        [DataMember] public string Grund;
    }

    [DataContract]
    public sealed class CommunityMerkliste
    {
        [DataMember] public int Format = 1;
        [DataMember] public List<CommunityMerker> Uploads = new List<CommunityMerker>();
    }

    public sealed class CommunityKlient
    {
        /// <summary>
        /// Senden trims any trailing slash from this base and appends the request path.
        /// </summary>
        public string Basis = "https://api.galerie.example";
        public string Ordner;
        /// <summary>
        /// Without Entschuetzen no token is ever loaded, and without Schuetzen saving a token
        /// throws.
        /// </summary>
        public Func<byte[], byte[]> Schuetzen;
        public Func<byte[], byte[]> Entschuetzen;
        public bool LokalErlaubt;
        /// <summary>
        /// Delay used between upload retries, in milliseconds; it can be replaced so retries do not
        /// block.
        /// </summary>
        public Action<int> Warten = delegate(int ms) { Thread.Sleep(ms); };
        /// <summary>
        /// Cached token; it stays null until a file read or a save succeeds.
        /// </summary>
        private string token;

        public string TokenDatei { get { return Path.Combine(Ordner ?? Pfade.SkinsDaten, "community.bin"); } }
        public string MerkDatei { get { return Path.Combine(Ordner ?? Pfade.SkinsDaten, "community_uploads.json"); } }

        public bool AdresseErlaubt(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || (LokalErlaubt && (url.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)
                                  || url.StartsWith("http://localhost:", StringComparison.Ordinal)));
        }

        public bool Angemeldet { get { return Token() != null; } }
        /// <summary>
        /// The install id is the token part before the first dot.
        /// </summary>
        public string InstallId { get { var t = Token(); return t == null ? null : t.Split('.')[0]; } }

        /// <summary>
        /// Returns the cache if set; otherwise it decodes the file and keeps the text only if it is
        /// 10–40 URL-safe characters, a dot, then 30–60 more. A failed or invalid read is not
        /// cached, so the next call tries the file again.
        /// </summary>
        private string Token()
        {
            if (token != null) return token;
            try
            {
                if (!File.Exists(TokenDatei) || Entschuetzen == null) return null;
                string t = Encoding.UTF8.GetString(Entschuetzen(File.ReadAllBytes(TokenDatei)));
                if (Regex.IsMatch(t, "^[A-Za-z0-9_-]{10,40}\\.[A-Za-z0-9_-]{30,60}$")) token = t;
            }
            catch (Exception exc) { Log.Schreiben("COMMUNITY token lesen " + exc.GetType().Name); }
            return token;
        }

        /// <summary>
        /// Writes to a ".neu" file first and moves it into place only after the write has finished,
        /// so a failed write leaves the previous token file untouched.
        /// </summary>
        private void TokenSpeichern(string t)
        {
            if (Schuetzen == null) throw new InvalidOperationException("Kein Schutz für den Zugangsschlüssel.");
            Directory.CreateDirectory(Path.GetDirectoryName(TokenDatei));
            string tmp = TokenDatei + ".neu";
            File.WriteAllBytes(tmp, Schuetzen(Encoding.UTF8.GetBytes(t)));
            if (File.Exists(TokenDatei)) File.Delete(TokenDatei);
            File.Move(tmp, TokenDatei);
            token = t;
        }

        /// <summary>
        /// The upload list is removed along with the token because its entries belong to the
        /// install the token identified; deletion errors are ignored.
        /// </summary>
        public void TokenVerwerfen()
        {
            token = null;
            try { if (File.Exists(TokenDatei)) File.Delete(TokenDatei); } catch { }
            try { if (File.Exists(MerkDatei)) File.Delete(MerkDatei); } catch { }
        }

        /// <summary>
        /// Returns null for any status other than 200 and for a body that cannot be parsed.
        /// </summary>
        public CommunityStatus Status()
        {
            var r = Senden("GET", "/v1/status", null, null, 0, null, false);
            return r.Item1 == 200 ? Lesen<CommunityStatus>(r.Item2) : null;
        }

        /// <summary>
        /// Returns a synthetic success when a token already exists. Otherwise it posts the app
        /// version, saves the returned token and blanks it in the answer, so callers never receive
        /// the secret.
        /// </summary>
        public CommunityAntwort Anmelden()
        {
            if (Angemeldet) return new CommunityAntwort { Ok = true, HttpStatus = 200, InstallId = InstallId };
            byte[] gb = Encoding.UTF8.GetBytes("{\"app_version\":\"" + Marke.Version + "\"}");
            var r = Senden("POST", "/v1/install",
                new Dictionary<string, string> { { "Content-Type", "application/json" } },
                new MemoryStream(gb), gb.Length, null, false);
            var a = Antwort(r);
            if (a.Ok && !string.IsNullOrEmpty(a.Token))
            {
                TokenSpeichern(a.Token);
                a.Token = null;
                Log.Schreiben("COMMUNITY angemeldet install=" + InstallId);
            }
            return a;
        }

        /// <summary>
        /// Uploads one file, retrying as the rules dictate; on a final success that is not a
        /// preview, it records the upload in the local list under the caller's key.
        /// </summary>
        public CommunityAntwort Teilen(string datei, string typ, string titel, string eltern,
            string schluessel, Action<long, long> fortschritt)
        {
            var a = Anmelden();
            if (!a.Ok) return a;
            for (int versuch = 0; ; versuch++)
            {
                CommunityAntwort antwort;
                // The file is reopened on every attempt so each try sends it from a fresh stream.
                using (var dat = File.OpenRead(datei))
                {
                    string sha = CommunityRegeln.Sha256Hex(dat);
                    var kopf = new Dictionary<string, string>
                    {
                        { "X-Typ", typ }, { "X-Rechte", "ja" }, { "X-Inhalt-SHA256", sha },
                        { "Content-Type", "application/octet-stream" }
                    };
                    // Previews carry no title; the title is cleaned and URL-escaped because it
                    // travels in a header.
                    if (typ != "vorschau") kopf["X-Titel"] = Uri.EscapeDataString(CommunityRegeln.TitelBereinigen(titel));
                    if (!string.IsNullOrEmpty(eltern)) kopf["X-Eltern"] = eltern;
                    var r = Senden("POST", "/v1/uploads", kopf, dat, dat.Length, fortschritt, true);
                    antwort = Antwort(r);
                }
                Log.Schreiben("COMMUNITY teilen typ=" + typ + " status=" + antwort.HttpStatus.ToString()
                    + " fehler=" + (antwort.Fehler ?? "-") + " id=" + (antwort.Id ?? "-"));
                // A 401 on the first attempt means the stored token was rejected: discard it,
                // register again, and retry once; a later 401 goes through the normal retry rules.
                if (antwort.HttpStatus == 401 && versuch == 0)
                {
                    TokenVerwerfen();
                    var neu = Anmelden();
                    if (!neu.Ok) return neu;
                    continue;
                }
                // A positive value means wait and try again; for example, 5 calls Warten(5000) and
                // loops with versuch increased by one.
                int warteSekunden = CommunityRegeln.WiederholenNachSekunden(antwort.HttpStatus, antwort.Fehler, versuch);
                if (warteSekunden <= 0)
                {
                    if (antwort.Ok && typ != "vorschau") Merken(antwort.Id, schluessel, titel, antwort.Status);
                    return antwort;
                }
                Warten(warteSekunden * 1000);
            }
        }

        /// <summary>
        /// Without a token there can be no uploads, so an empty success is returned without a
        /// network call.
        /// </summary>
        public CommunityAntwort MeineUploads()
        {
            if (!Angemeldet) return new CommunityAntwort { Ok = true, HttpStatus = 200, Items = new List<CommunityUpload>() };
            return Antwort(Senden("GET", "/v1/uploads", null, null, 0, null, true));
        }

        /// <summary>
        /// Only a successful withdrawal removes the entry from the local list.
        /// </summary>
        public CommunityAntwort Zurueckziehen(string id)
        {
            var a = Antwort(Senden("DELETE", "/v1/uploads/" + Uri.EscapeDataString(id), null, null, 0, null, true));
            if (a.Ok)
            {
                var l = MerklisteLaden();
                l.Uploads.RemoveAll(delegate(CommunityMerker x) { return x.Id == id; });
                MerklisteSpeichern(l);
            }
            return a;
        }

        /// <summary>
        /// Escapes backslashes and quotes for the hand-built JSON, drops control characters below
        /// 32 and keeps at most 300 characters; for example, a"b becomes a\"b.
        /// </summary>
        public CommunityAntwort Melden(string id, string grund)
        {
            string g = (grund ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            g = new string((g.Where(delegate(char c) { return c >= 32; })).Take(300).ToArray());
            byte[] gb = Encoding.UTF8.GetBytes("{\"grund\":\"" + g + "\"}");
            // Registration happens after the body is built, so reporting also works on a fresh
            // install.
            var a = Anmelden();
            if (!a.Ok) return a;
            return Antwort(Senden("POST", "/v1/community/" + Uri.EscapeDataString(id) + "/melden",
                new Dictionary<string, string> { { "Content-Type", "application/json" } },
                new MemoryStream(gb), gb.Length, null, true));
        }

        /// <summary>
        /// When no token exists there is nothing on the server to delete, but local files are still
        /// cleared.
        /// </summary>
        public CommunityAntwort DatenLoeschen()
        {
            if (!Angemeldet)
            {
                TokenVerwerfen();
                return new CommunityAntwort { Ok = true, HttpStatus = 200, Text = "Es waren keine Community-Daten gespeichert." };
            }
            var a = Antwort(Senden("DELETE", "/v1/install", null, null, 0, null, true));
            // A 401 counts as success because the server no longer knows the token, so only local
            // cleanup remains.
            if (a.Ok || a.HttpStatus == 401) { TokenVerwerfen(); a.Ok = true; }
            return a;
        }

        /// <summary>
        /// Requests a page of 60 items; the type filter is sent only for "bild" or "video", and the
        /// cursor only when it is positive. For example, ("video", 123) gives
        /// "/v1/community?anzahl=60&amp;typ=video&amp;vor=123".
        /// </summary>
        public CommunityListe Galerie(string typ, long vor)
        {
            string pfad = "/v1/community?anzahl=60" + ((typ == "bild" || typ == "video") ? "&typ=" + typ : "")
                + (vor > 0 ? "&vor=" + vor.ToString() : "");
            var r = Senden("GET", pfad, null, null, 0, null, false);
            CommunityListe l = r.Item1 == 200 ? Lesen<CommunityListe>(r.Item2) : null;
            // If the status is not 200 or the body cannot be parsed as a list, the body is read as
            // an error answer to fill Fehler and a readable Text.
            if (l == null)
            {
                var antwort = Lesen<CommunityAntwort>(r.Item2);
                l = new CommunityListe { Fehler = antwort != null ? antwort.Fehler : null, Text = CommunityRegeln.FehlerText(r.Item1, antwort != null ? antwort.Fehler : null, antwort != null ? antwort.Text : null) };
            }
            l.HttpStatus = r.Item1;
            if (l.Items == null) l.Items = new List<CommunityEintrag>();
            // Null items and items whose file address fails AdresseErlaubt are removed, so callers
            // only see addresses the client would accept.
            l.Items = l.Items.Where(delegate(CommunityEintrag e) { return e != null && AdresseErlaubt(e.Datei); }).ToList();
            return l;
        }

        /// <summary>
        /// Never throws: a missing, unreadable or empty file yields an empty list.
        /// </summary>
        public CommunityMerkliste MerklisteLaden()
        {
            try { return File.Exists(MerkDatei) ? (Json.Lesen<CommunityMerkliste>(MerkDatei) ?? new CommunityMerkliste()) : new CommunityMerkliste(); }
            catch { return new CommunityMerkliste(); }
        }
        /// <summary>
        /// Write errors are only logged, so callers continue even if the list was not saved.
        /// </summary>
        public void MerklisteSpeichern(CommunityMerkliste l)
        {
            try { Json.Schreiben(MerkDatei, l); } catch (Exception exc) { Log.Schreiben("COMMUNITY merkliste " + exc.GetType().Name); }
        }
        /// <summary>
        /// An existing entry with the same id is replaced, so repeated successes do not create
        /// duplicates.
        /// </summary>
        private void Merken(string id, string schluessel, string titel, string status)
        {
            if (string.IsNullOrEmpty(id)) return;
            var l = MerklisteLaden();
            l.Uploads.RemoveAll(delegate(CommunityMerker x) { return x.Id == id; });
            l.Uploads.Add(new CommunityMerker { Id = id, Schluessel = schluessel, Titel = titel,
                Am = DateTime.Now.ToString("s"), Status = status });
            MerklisteSpeichern(l);
        }
        /// <summary>
        /// Drops local entries the server no longer lists and copies status and reason from the
        /// server; server uploads that are not in the local list are not added.
        /// </summary>
        public void MerklisteAbgleichen(List<CommunityUpload> server)
        {
            if (server == null) return;
            var l = MerklisteLaden();
            l.Uploads.RemoveAll(delegate(CommunityMerker m) { return !server.Any(delegate(CommunityUpload s) { return s.Id == m.Id; }); });
            foreach (var m in l.Uploads)
            {
                // First cannot fail here, because every entry without a server match was removed
                // just above.
                var s = server.First(delegate(CommunityUpload x) { return x.Id == m.Id; });
                m.Status = s.Status; m.Grund = s.Grund;
            }
            MerklisteSpeichern(l);
        }

        /// <summary>
        /// A missing or unparseable body gives an empty answer. Any status outside 200–299,
        /// including 0 for a network failure, forces Ok to false; inside that range Ok stays as the
        /// body sent it.
        /// </summary>
        private CommunityAntwort Antwort(Tuple<int, byte[]> r)
        {
            CommunityAntwort a = Lesen<CommunityAntwort>(r.Item2) ?? new CommunityAntwort();
            a.HttpStatus = r.Item1;
            if (r.Item1 < 200 || r.Item1 >= 300) a.Ok = false;
            if (a.Items == null) a.Items = new List<CommunityUpload>();
            return a;
        }

        /// <summary>
        /// Returns null for an empty body or any parse failure, so callers only have to check for
        /// null.
        /// </summary>
        private static T Lesen<T>(byte[] b) where T : class
        {
            if (b == null || b.Length == 0) return null;
            try
            {
                using (var ms = new MemoryStream(b))
                {
                    var s = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    return (T)s.ReadObject(ms);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the status and a body of at most 2 MiB. HTTP error statuses come back through
        /// the WebException response; other failures give status 0 and a null body.
        /// </summary>
        private Tuple<int, byte[]> Senden(string methode, string pfad, Dictionary<string, string> kopf,
            Stream body, long laenge, Action<long, long> fortschritt, bool mitToken)
        {
            string adresse = Basis.TrimEnd('/') + pfad;
            // This check runs before the try block, so a rejected address throws to the caller
            // instead of becoming status 0.
            if (!AdresseErlaubt(adresse)) throw new InvalidDataException("Nur sichere Verbindungen (https) sind erlaubt.");
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(adresse);
                req.Method = methode;
                req.UserAgent = "DalveVik Skins/" + Marke.Version;
                req.Timeout = 30000;
                req.ReadWriteTimeout = 120000;
                // Redirects are not followed, so a 3xx status reaches the caller as it is.
                req.AllowAutoRedirect = false;
                if (mitToken)
                {
                    string t = Token();
                    if (t != null) req.Headers["Authorization"] = "Bearer " + t;
                }
                if (kopf != null)
                {
                    foreach (var k in kopf)
                    {
                        if (k.Key == "Content-Type") req.ContentType = k.Value;
                        else req.Headers[k.Key] = k.Value;
                    }
                }
                if (body != null)
                {
                    req.ContentLength = laenge;
                    // The body is streamed without buffering, which needs the exact ContentLength
                    // set above; the progress callback receives the running total after each chunk
                    // of up to 80 KiB.
                    req.AllowWriteStreamBuffering = false;
                    req.SendChunked = false;
                    using (var sink = req.GetRequestStream())
                    {
                        byte[] puffer = new byte[80 * 1024];
                        int n; long gesendet = 0;
                        while ((n = body.Read(puffer, 0, puffer.Length)) > 0)
                        {
                            // Runs before every chunk; an OperationCanceledException thrown
                            // anywhere in this block is rethrown below rather than turned into
                            // status 0.
                            VideoAbbruch.Pruefen();
                            sink.Write(puffer, 0, n);
                            gesendet += n;
                            if (fortschritt != null) fortschritt(gesendet, laenge);
                        }
                    }
                }
                else if (methode == "POST" || methode == "DELETE") req.ContentLength = 0;
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return Tuple.Create((int)resp.StatusCode, Rest(resp));
            }
            catch (WebException exc) when (exc.Response is HttpWebResponse hr)
            {
                using (hr) { return Tuple.Create((int)hr.StatusCode, Rest(hr)); }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exc)
            {
                // Only the path without its query string is logged.
                Log.Schreiben("COMMUNITY netz " + methode + " " + pfad.Split('?')[0] + " " + exc.GetType().Name);
                return Tuple.Create(0, (byte[])null);
            }
        }

        /// <summary>
        /// Reads the response body in 16 KiB chunks. The chunk that would push the total past 2 MiB
        /// is discarded and reading stops, so the result never exceeds 2 MiB.
        /// </summary>
        private static byte[] Rest(HttpWebResponse r)
        {
            using (var dat = r.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                byte[] puffer = new byte[16 * 1024];
                int n; long gesamt = 0;
                while ((n = dat.Read(puffer, 0, puffer.Length)) > 0)
                {
                    gesamt += n;
                    if (gesamt > 2 * 1024 * 1024) break;
                    ms.Write(puffer, 0, n);
                }
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Computes the next marker from the previous one and an event name without changing the input;
    /// every result is a new marker with Format 1 and a non-null SkinId.
    /// </summary>
    public static class CrashMerker
    {
        public static VideoMarker Nach(VideoMarker bisher, string skinId, string ereignis)
        {
            bool bekannt = string.Equals(ereignis, "poster", StringComparison.Ordinal)
                        || string.Equals(ereignis, "decoder", StringComparison.Ordinal)
                        || string.Equals(ereignis, "stopp-sauber", StringComparison.Ordinal);
            // Unknown event names keep the previous state as a copy.
            if (!bekannt) return KopieOderLeer(bisher);

            // "poster" with a skin id starts a fresh marker that records the changed background;
            // an empty id leaves the state as it was.
            if (string.Equals(ereignis, "poster", StringComparison.Ordinal))
            {
                if (string.IsNullOrEmpty(skinId)) return KopieOderLeer(bisher);
                return new VideoMarker { Format = 1, SkinId = skinId,
                    HintergrundVeraendert = true };
            }
            if (string.Equals(ereignis, "decoder", StringComparison.Ordinal))
            {
                // Der Decoder ist fertig eingerichtet. Der Skin eines noch offenen Posters bleibt gemerkt –
                // sonst holte das Schließen beim nächsten Start das alte Bild zurück.
                if (bisher != null && bisher.HintergrundVeraendert)
                    return new VideoMarker { Format = 1, SkinId = (bisher.SkinId ?? string.Empty), HintergrundVeraendert = true };
                return new VideoMarker { Format = 1, SkinId = string.Empty,
                    HintergrundVeraendert = false };
            }
            // "stopp-sauber" keeps the skin id but clears the flag; for example, {SkinId "a", flag
            // true} becomes {SkinId "a", flag false}.
            return new VideoMarker { Format = 1,
                SkinId = bisher != null ? (bisher.SkinId ?? string.Empty) : string.Empty,
                HintergrundVeraendert = false };
        }

        /// <summary>
        /// A null input gives an empty marker with the flag off; otherwise the flag is copied and a
        /// null SkinId becomes an empty string.
        /// </summary>
        private static VideoMarker KopieOderLeer(VideoMarker bisher)
        {
            if (bisher == null) return new VideoMarker { Format = 1,
                SkinId = string.Empty, HintergrundVeraendert = false };
            return new VideoMarker { Format = 1,
                SkinId = bisher.SkinId ?? string.Empty, HintergrundVeraendert = bisher.HintergrundVeraendert };
        }
    }

    /// <summary>
    /// Plain serializable state with no logic of its own; every field is written and read as a data
    /// member.
    /// </summary>
    [DataContract]
    public sealed class SymbolStand
    {
        [DataMember] public int Transparenz;
        [DataMember] public bool Angewendet;
        [DataMember] public long Hwnd;
        [DataMember] public int ExAlt;
        [DataMember] public bool Verbergen;
        [DataMember] public bool VerstecktAngewendet;
        [DataMember] public long VerstecktHwnd;
        [DataMember] public int Pid;
        [DataMember] public long PidStart;
    }
}
