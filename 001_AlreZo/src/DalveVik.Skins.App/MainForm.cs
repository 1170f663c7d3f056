/*
 * Main window of the skins app. The constructor builds the header labels, the five-page side
 * navigation, a status label and a reset button. Heavier startup work waits for the first Shown
 * event: catalog loading, the tray icon, desktop symbols, the video watcher, the playlist timer,
 * the command server and the background start. When the user closes the window while a tray icon
 * exists, the window is only hidden; FormClosed stops the timers, the playlist and the command
 * server, restores desktop symbols, ends the scene and takes the exit code from the video host.
 * The window background is drawn once into a bitmap cached per client size, and work done on the
 * catalog thread is posted back to the UI thread through Ui.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using System.Text;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Threading;
using System.Linq;

namespace DalveVik.Skins.App
{
    internal sealed partial class MainForm : NtFenster
    {
        /// <summary>
        /// Layout values in unscaled units, normally passed through R or P before use; W and H give
        /// the window size for the base constructor, Kopf is the header height and Seite the
        /// sidebar width.
        /// </summary>
        const int W = 1280, H = 720, Kopf = 96, Seite = 240, X0 = 264, CW = 992;
        readonly Image hintergrund, kopfleiste;
        /// <summary>
        /// Id of the current page; it defaults to "skins" and is shown again when the catalog
        /// finishes loading.
        /// </summary>
        string seite = "skins";
        /// <summary>
        /// Set together with katalogFehler on the UI thread once loading ends; a null catalog means
        /// the load threw and katalogFehler holds the exception message.
        /// </summary>
        Katalog katalog;
        string katalogFehler;
        readonly string quelle;
        string filter, suche = "";
        int abbruchWacheTakt;
        string videoHinweis = "", videoLokal;
        System.Windows.Forms.Timer videoTakt;
        readonly List<NavKnopf> nav = new List<NavKnopf>();
        readonly Dictionary<string, Image> vorschauen = new Dictionary<string, Image>();
        readonly List<SkinKarte> skinKarten = new List<SkinKarte>();
        System.Windows.Forms.Label videoZustand, videoDatei, videoHerkunft, videoRollen, videoGrund, videoUhr, videoZeit, videoJournal, videoHinweisLbl, videoQuelle, videoAusgabe, videoCpu, videoRam, videoTon, videoLoop, videoProfilHinweis, videoDetails;
        NtButton videoDetailsKnopf;
        string videoProfilName = "Abend";
        string videoProfilHinweisText = "Profil noch nicht gespeichert.";
        bool videoJeGestartet, videoDetailsOffen;
        public string KuerzelStand = "aus";
        public string KuerzelPauseText = "Strg+Alt+P";
        public string KuerzelStummText = "Strg+Alt+M";
        NotifyIcon tray;
        System.Windows.Forms.Label lblStatus;
        readonly string startDialog;
        System.Windows.Forms.Timer trayTakt;
        string trayTextZuletzt = "";
        bool beendenGewollt, trayHinweisGezeigt;
        /// <summary>
        /// Background bitmap for the current client size; it is rebuilt and the old one disposed
        /// only when that size changes.
        /// </summary>
        Bitmap hgCache;
        Action szeneHinweis;
        int szeneWahl;
        readonly Dictionary<string, VideoStillstand> stillstand = new Dictionary<string, VideoStillstand>();
        internal int StillstandGrenzeMs = 20000;
        internal string AbbruchLetzter = "";
        internal const int PlaylistStabilSek = 30;
        int playlistBindEpoche;
        int playlistStabilSek;
        int dateiPruefungLaeuft;
        int playlistBindIndex = -1;
        string playlistBindSchluessel = "";
        string playlistBindRolle = "";
        int playlistStabilStempel = -1;
        int zeigenTiefe;
        internal int StoppZaehler;
        readonly StillstandNeustart stillstandNeustart = new StillstandNeustart();
        internal int StillstandNeustarts;
        Thread befehlFaden;
        NamedPipeServerStream befehlPipe;
        internal int BefehleGesamt;
        const int BefehlInstanzen = 4;
        readonly ManualResetEvent befehlEnde = new ManualResetEvent(false);
        int befehlAktiv;
        readonly object befehlPipeGate = new object();
        readonly List<NamedPipeServerStream> befehlOffen = new List<NamedPipeServerStream>();
        static int pfadPruefer;
        int oeffnenLaeuft;
        readonly object oeffnenGate = new object();
        int oeffnenProzent;
        internal int OeffnenFertig;
        MedienVorbereitung oeffnenFertig;
        NtCheck autostartKasten;
        System.Windows.Forms.Panel videoFlaeche;
        System.Windows.Forms.Panel seiteVideoFlaeche;
        readonly Dictionary<string, Image> communityBilder = new Dictionary<string, Image>();
        readonly HashSet<string> communityBildLaedt = new HashSet<string>();
        const string KatalogWartet = "warte\t";
        CommunityStatus communityStand;
        DateTime communityStandZeit;
        bool communityStandLaeuft;
        List<CommunityEintrag> communityListe;
        string communityFehler;
        bool communityLaedt;
        long? communityWeiter;
        CommunityEintrag communityDetail;
        int communityGen;
        List<CommunityUpload> meineGeteilten;
        string meineGeteiltenFehler;
        bool meineGeteiltenLaedt;
        internal string DesktopStartLetzter = "";
        int lokalStartNr;
        internal int DesktopStartsGesamt;
        internal int DesktopStartsVerworfen;
        System.Windows.Forms.Timer playlistTakt;
        readonly Random playlistZufall = new Random();
        int playlistArbeit;
        readonly Dictionary<int, Tuple<bool, string>> katalogErgebnisse = new Dictionary<int, Tuple<bool, string>>();
        int katalogStartNr;
        int katalogStartGueltig;
        internal int KatalogVerworfen = 0;
        internal int LetzteKatalogStartNr = 0;
        internal int KatalogTestVerzoegerungMs = 0;
        public static bool StartVerborgen = false;
        internal string PlaylistLetztes = "";
        bool playlistSelbst;
        readonly HashSet<int> playlistFehlKette = new HashSet<int>();
        string playlistName = "";
        System.Windows.Forms.Label playlistStatus;
        bool playlistWirdBeendet;
        const string OriginalText = "Alle aktiven Skins werden zurückgenommen. Windows zeigt dann wieder die Symbole, den Hintergrund und die Mauszeiger von vor DalveVik. Deine geladenen Skins bleiben, du kannst sie jederzeit wieder anwenden.";
        string tonAusnahmenText;
        int reparaturLaeuft;
        string regelProzess = "";
        string regelWirkung = "pause";
        internal string LetzteReparatur = "";
        internal string ReparaturNeustartLetzter = "";
        ReparaturNeustart reparaturNeustart;
        internal int ReparaturNeustarts;
        string galerieFilter = "alle";
        readonly List<VideoKachel> kacheln = new List<VideoKachel>();
        readonly Dictionary<string, Image> bildMinis = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        string reiter = "allgemein";
        GalerieEintrag detail;
        System.Windows.Forms.Label leisteStatus;
        NtButton leistePause;
        NtButton leisteStopp;
        NtButton leisteNaechstes;
        System.Windows.Forms.Label panelHerkunft;
        PictureBox detailBild;
        MemoryStream clipStrom;
        internal const float DetailSpalte = 570;
        Darstellung panelD;
        string panelSchluessel;
        bool panelSperre;
        NtWahl voreinWahl;
        TextBox voreinName;
        NtRegler lautRegler;
        NtSchalter stummKasten;
        System.Windows.Forms.Timer bildTakt;
        NtWahl anpassungWahl, lageHWahl, lageVWahl;
        NtRegler tempoZahl, hellZahl, kontrastZahl, saettZahl, tonZahl, zoomZahl, posXZahl, posYZahl;
        NtSchalter spiegelHKasten, spiegelVKasten, fokusKasten, kuerzelKasten;
        NtWahl tonFremdWahl;
        NtWahl fpsWahl;
        bool infoErweitert;
        NtRegler symbolRegler;
        System.Windows.Forms.Timer symbolTakt;
        System.Windows.Forms.Label kuerzelText;
        NtSchalter symbolSichtKasten;
        const int KuerzelPause = 19969;
        const int KuerzelStumm = 19970;
        bool kuerzelAn;

        [DllImport("user32.dll", EntryPoint = "GetParent")]
        static extern IntPtr W32Eltern(IntPtr h);
        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        static extern int W32Klasse(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", EntryPoint = "SetParent", SetLastError = true)]
        static extern IntPtr W32ElternSetzen(IntPtr kind, IntPtr eltern);
        [DllImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
        static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        static extern bool UnregisterHotKey(IntPtr h, int id);

        /// <summary>
        /// Sets up the controls, then shows the start page right away, before any catalog exists;
        /// the catalog and services start in the Shown handler so the window appears first.
        /// </summary>
        public MainForm(string quelle, string startSeite, string bild, string dialog)
            : base(W, H, true)
        {
            VideoLauf.NachStart();
            DarstellungLaden();
            this.quelle = quelle;
            this.startDialog = dialog;
            Text = "DalveVik Skins";
            TitelHoehe = Kopf;
            // A failing icon load is ignored, and the form keeps its default icon.
            try { Icon = Res.Icon("app.ico"); } catch { }
            // The 200 variants are used from scale 1.5 upward; at a scale of 1.25 the 100 images
            // are loaded.
            hintergrund = Res.Bild(S >= 1.5f ? "hintergrund_200.png" : "hintergrund_100.png");
            kopfleiste = Res.Bild(S >= 1.5f ? "kopf_200.png" : "kopf_100.png");
            BtnClose.Bounds = R(1230, 34, 36, 28);
            BtnMin.Bounds = R(1188, 34, 36, 28);
            var titel = new System.Windows.Forms.Label { Text = "DalveVik Skins", Bounds = R(28, 16, 600, 40), BackColor = Color.Transparent, ForeColor = Farben.Text, Font = Draw.Schrift(19, true) };
            var untertitel = new System.Windows.Forms.Label { Text = "Ein Programm für alle DalveVik Skins. Icons, Hintergründe und Mauszeiger an einem Ort. Dein Desktop, dein Stil.", Bounds = R(30, 56, 940, 24), BackColor = Color.Transparent, ForeColor = Farben.Akzent, Font = Draw.Schrift(10, false) };
            // Both labels forward MouseDown to DragWindow, so dragging the title text also moves
            // the window.
            foreach (var l in new[] { titel, untertitel }) { l.MouseDown += DragWindow; Controls.Add(l); }
            var navLabels = new[]
            {
                new[] { "skins", "Skins entdecken" },
                new[] { "meine", "Meine Skins" },
                new[] { "video", "Galerie" },
                new[] { "szene", "Szene" },
                new[] { "info", "Einstellungen" }
            };
            // Buttons are stacked 46 units apart from y 112; the third entry, "video", sits at y
            // 204.
            for (int i = 0; i < navLabels.Length; i++)
            {
                // The id is copied into a local inside the loop body, so each click handler
                // captures its own page id rather than the shared loop counter.
                string id = navLabels[i][0];
                var b = new NavKnopf { Text = navLabels[i][1], Bounds = R(16, 112 + i * 46, 208, 40), Tag = id };
                b.Click += (s, e) => Zeigen(id);
                nav.Add(b);
                Controls.Add(b);
            }
            lblStatus = new System.Windows.Forms.Label { Bounds = R(20, 570, 204, 58), BackColor = Color.Transparent, ForeColor = Farben.Leise, Font = Draw.Schrift(8.5f, false), Text = "Katalog wird geladen" };
            Controls.Add(lblStatus);
            var reset = new NtButton { Text = "Zurück zum Original", Bounds = R(16, 642, 208, 40) };
            reset.Click += (s, e) => ZurueckZumOriginal();
            Controls.Add(reset);
            // A null start page falls back to "skins".
            seite = startSeite ?? "skins";
            Zeigen(seite);
            // The startup order is fixed here: catalog first, then tray, desktop symbols, the
            // video watcher with the playlist flag set, the playlist timer, the command server and
            // finally the background start.
            Shown += (s, e) =>
            {
                KatalogLaden(bild);
                Tray();
                DesktopSymbole.Anwenden();
                VideoWaechter.PlaylistAn = true;
                VideoWaechter.Start();
                PlaylistTaktStarten();
                BefehlServerStarten();
                HintergrundStart();
            };
            FormClosing += (s, e) =>
            {
                // Respects a cancel already set by another handler.
                if (e.Cancel) return;
                // Only a user close with a tray icon present and without Beenden is turned into
                // hiding. Windows shutdown, task-manager closes and Beenden pass through and
                // really close the window.
                if (beendenGewollt || e.CloseReason != CloseReason.UserClosing || tray == null) return;
                e.Cancel = true;
                Hide();
                Log.Schreiben("TRAY fenster=versteckt grund=schliessen video=" + (VideoRolleLebt() ? "laeuft" : "keins"));
                // The balloon tip shows only on the first hide, because the flag is set here and
                // nowhere else in this code.
                if (!trayHinweisGezeigt)
                {
                    trayHinweisGezeigt = true;
                    tray.ShowBalloonTip(4000, "DalveVik Skins", "DalveVik Skins läuft im Infobereich weiter. Rechtsklick auf das Symbol unten rechts: Pausieren, Ton, Öffnen oder Beenden.", ToolTipIcon.Info);
                }
            };
            // The playlist timer stops before PlaylistBeimBeenden so no tick runs during teardown.
            // The tray icon is removed last so it stays clickable until the rest has finished.
            FormClosed += (s, e) =>
            {
                if (playlistTakt != null) playlistTakt.Stop();
                PlaylistBeimBeenden();
                BefehlServerStoppen();
                if (trayTakt != null) { trayTakt.Stop(); trayTakt.Dispose(); trayTakt = null; }
                DesktopSymbole.Zuruecksetzen("beenden", false);
                // The scene handler is unsubscribed before SzeneLauf.Stop, so stopping does not
                // call back into a closing form.
                if (szeneHinweis != null) { SzeneLauf.Geaendert -= szeneHinweis; szeneHinweis = null; }
                SzeneLauf.Stop();
                EndeCode = VideoDesktopHost.SchlussAusfuehren();
                if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; Log.Schreiben("TRAY aus symbol=entfernt"); }
            };
        }

        /// <summary>
        /// Zero until FormClosed stores the result of VideoDesktopHost.SchlussAusfuehren.
        /// </summary>
        public int EndeCode { get; private set; }

        // Infobereich: das Programm schließt nicht, wenn das Fenster geschlossen
        // wird.
        void Tray()
        {
            // idempotent
            if (tray != null) return;
            // The menu is filled once now so it is not empty, and again on every Opening so its
            // entries match the current video state.
            var menue = new ContextMenuStrip();
            TrayStil.Anwenden(menue);
            menue.Opening += (s, e) => TrayMenueAufbauen(menue);
            TrayMenueAufbauen(menue);
            tray = new NotifyIcon
            {
                Text = "DalveVik Skins",
                Icon = Icon ?? Res.Icon("app.ico"),
                ContextMenuStrip = menue
            };
            tray.DoubleClick += (s, e) => TrayOeffnen();
            tray.Visible = true;
            // Sets the tooltip right away, then refreshes it once per second; TrayText skips the
            // assignment when nothing changed.
            TrayText();
            trayTakt = new System.Windows.Forms.Timer { Interval = 1000 };
            trayTakt.Tick += (s, e) => TrayText();
            trayTakt.Start();
            Log.Schreiben("TRAY an symbol=app.ico menue=" + string.Join("|", TrayEintraege()));
        }

        /// <summary>
        /// Counts video as running when any of three host roles is alive: "desktop", "vorschau" or
        /// the unnamed role.
        /// </summary>
        internal static bool VideoRolleLebt() { return VideoDesktopHost.RolleLebt("desktop") || VideoDesktopHost.RolleLebt("vorschau") || VideoDesktopHost.RolleLebt(""); }

        // Der Rechtsklick-Eintrag wird bei jedem Öffnen neu aufgebaut. So wechselt
        // Pausieren in Fortsetzen, und der Ton-Eintrag nennt immer die nächste Aktion.
        internal ContextMenuStrip TrayMenue { get { return tray == null ? null : tray.ContextMenuStrip; } }
        internal bool TraySichtbar { get { return tray != null && tray.Visible; } }
        /// <summary>
        /// Lists the menu texts for logging, skipping separators and prefixing disabled items with
        /// "~"; with no video running the pause entry appears as "~Pausieren". Yields nothing
        /// before the tray exists.
        /// </summary>
        internal IEnumerable<string> TrayEintraege()
        {
            if (TrayMenue == null) yield break;
            foreach (ToolStripItem i in TrayMenue.Items)
                if (!(i is ToolStripSeparator)) yield return (i.Enabled ? "" : "~") + i.Text;
        }
        /// <summary>
        /// Clears and re-adds every entry, so the pause entry becomes resume when the user has
        /// paused, and the sound entry names the opposite of the saved mute state.
        /// </summary>
        internal void TrayMenueAufbauen(ContextMenuStrip menue)
        {
            menue.Items.Clear();
            bool lebt = VideoRolleLebt();
            bool pausiert = VideoLauf.NutzerPausiert;
            var voll = VideoBetrieb.Laden();
            menue.Items.Add(TrayStil.Eintrag(new ToolStripMenuItem("DalveVik Skins öffnen", null, (s, e) => TrayOeffnen()), "oeffnen", true));
            menue.Items.Add(TrayStil.Trenner());
            if (pausiert) menue.Items.Add(TrayStil.Eintrag(new ToolStripMenuItem("Wiedergabe fortsetzen", null, (s, e) => TrayPause(false)), "weiter", false));
            else menue.Items.Add(TrayStil.Eintrag(new ToolStripMenuItem("Pausieren", null, (s, e) => TrayPause(true)) { Enabled = lebt }, "pause", false));
            // Pause reasons other than the user's own are shown as one disabled info line, and
            // only while a video runs.
            var warumListe = VideoLauf.Gruende().Where(g => g != "Nutzer").ToList();
            if (lebt && warumListe.Count > 0)
                menue.Items.Add(TrayStil.Eintrag(new ToolStripMenuItem(Alltag.GruendeKlar(warumListe)) { Enabled = false }, "info", false));
            menue.Items.Add(TrayStil.Eintrag(new ToolStripMenuItem(voll.Stumm ? "Ton an" : "Ton aus", null, (s, e) => TrayTon()), voll.Stumm ? "tonaus" : "tonan", false));
            // "Next" is enabled when an active playlist has more than one entry, or the saved
            // local or online video lists hold more than one item.
            bool mehreres = voll.Lokal != null && voll.Lokal.Count > 1;
            bool mehreresL = voll.Liste != null && voll.Liste.Count > 1;
            var plAktuell = PlaylistBetrieb.Laden().Aktuell;
            bool mehreresPl = plAktuell.Aktiv && plAktuell.Eintraege.Count > 1;
            // The playlist check is fixed when the menu is built, but the video settings are
            // loaded again on click. With no playlist, one local file and three list entries, the
            // click goes to NaechstesVideo.
            var naechster = new ToolStripMenuItem(mehreresPl ? "Nächstes aus der Playlist" : "Nächstes Video", null, (s, e) => {
                if (mehreresPl) { PlaylistWeiter("tray"); return; }
                var v = VideoBetrieb.Laden();
                if (v.Lokal.Count > 1) LokalNaechstes(); else NaechstesVideo();
            }) { Enabled = mehreresPl || mehreres || mehreresL };
            menue.Items.Add(TrayStil.Eintrag(naechster, "naechstes", false));
            menue.Items.Add(TrayStil.Eintrag(new ToolStripMenuItem(DesktopSymbole.Verborgen ? "Desktop-Symbole einblenden" : "Desktop-Symbole ausblenden", null, (s, e) => { SymboleVerbergen(!DesktopSymbole.Verborgen, "tray"); TrayText(); }), "symbole", false));
            menue.Items.Add(TrayStil.Eintrag(new ToolStripMenuItem("Hintergrundvideo stoppen", null, (s, e) => { BeideStoppen(); TrayText(); }) { Enabled = lebt }, "stopp", false));
            menue.Items.Add(TrayStil.Trenner());
            menue.Items.Add(TrayStil.Eintrag(new ToolStripMenuItem("Beenden", null, (s, e) => Beenden("tray")), "beenden", false));
        }
        /// <summary>
        /// Restores a minimised window and puts it back in the taskbar before activating it.
        /// </summary>
        internal void TrayOeffnen()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            Activate();
            BringToFront();
            Log.Schreiben("TRAY oeffnen sichtbar=" + (Visible ? "ja" : "nein"));
        }
        internal void TrayPause(bool an)
        {
            VideoLauf.NutzerPause(an);
            Log.Schreiben("TRAY " + (an ? "pausieren" : "fortsetzen") + " grund=Nutzer gruende=" + string.Join(",", VideoLauf.Gruende()));
            TrayText();
            VideoMessAktualisieren();
        }
        /// <summary>
        /// Toggles mute and saves it before applying it to the player process.
        /// </summary>
        internal void TrayTon()
        {
            var v = VideoBetrieb.Laden();
            v.Stumm = !v.Stumm;
            // Unmuting at volume 0 or below sets 25, so turning sound on is audible: a saved
            // volume of 0 becomes 25.
            if (!v.Stumm && v.Lautstaerke <= 0) v.Lautstaerke = 25;
            VideoBetrieb.Speichern(v);
            // Nur der Skins-eigene Abspielprozess wird umgestellt, nie die
            // Systemlautstaerke
            VideoDesktopHost.Ton(v.Stumm, v.Lautstaerke);
            Log.Schreiben("TRAY ton stumm=" + (v.Stumm ? "ja" : "nein") + " lautstaerke=" + v.Lautstaerke + " gespeichert=ja systemLautstaerke=unveraendert");
            Log.Schreiben(VideoKonsole.Stand(v));
            TrayText();
            NachAltemWeg("ton");
            VideoMessAktualisieren();
        }
        /// <summary>
        /// The flag makes FormClosing let the close go through instead of hiding the window.
        /// </summary>
        internal void Beenden(string weg)
        {
            beendenGewollt = true;
            Log.Schreiben("BEENDEN weg=" + weg + " videoLebt=" + (VideoRolleLebt() ? "ja" : "nein"));
            Close();
        }
        internal string TrayTextJetzt { get { return tray == null ? "" : tray.Text; } }
        internal NotifyIcon TrayIcon { get { return tray; } }
        /// <summary>
        /// Builds the tooltip from three states (no video, paused, running) and appends ", stumm"
        /// only while a video is alive.
        /// </summary>
        internal void TrayText()
        {
            if (tray == null) return;
            string status;
            if (!VideoRolleLebt()) status = "DalveVik Skins";
            else if (VideoLauf.Pausiert) status = "DalveVik Skins – Hintergrund pausiert";
            else status = "DalveVik Skins – Hintergrund läuft";
            if (VideoBetrieb.Laden().Stumm && VideoRolleLebt()) status += ", stumm";
            // Windows kürzt den Infobereich-Text bei 63 Zeichen
            if (status.Length > 63) status = status.Substring(0, 63);
            // Skips the assignment when the text has not changed, since this runs every second.
            if (status == trayTextZuletzt) return;
            trayTextZuletzt = status;
            tray.Text = status;
        }
        /// <summary>
        /// Returns the previous bitmap for an empty client area, such as while minimised; this can
        /// be null before the first real size. Otherwise it reuses the cache when the size matches,
        /// or renders the cover image, the header strip of height Kopf, the translucent sidebar,
        /// its divider line and a one-pixel border.
        /// </summary>
        internal Bitmap HintergrundBild()
        {
            Size cs = ClientSize;
            if (cs.Width <= 0 || cs.Height <= 0) return hgCache;
            if (hgCache != null && hgCache.Size == cs) return hgCache;
            var bmp = new Bitmap(cs.Width, cs.Height);
            using (Graphics bg = Graphics.FromImage(bmp))
            {
                bg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                bg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                Cover(bg, hintergrund, new Rectangle(0, 0, cs.Width, cs.Height));
                bg.DrawImage(kopfleiste, new Rectangle(0, 0, cs.Width, P(Kopf)));
                using (var leiste = new SolidBrush(Color.FromArgb(110, Farben.Nacht))) bg.FillRectangle(leiste, 0, P(Kopf), P(Seite), cs.Height - P(Kopf));
                using (var pen = new Pen(Color.FromArgb(120, Farben.Rand), 1)) bg.DrawLine(pen, P(Seite), P(Kopf), P(Seite), cs.Height);
                using (var pen = new Pen(Farben.Rand, 1)) bg.DrawRectangle(pen, 0, 0, cs.Width - 1, cs.Height - 1);
            }
            // The old bitmap is disposed only after the new one is complete, so hgCache never
            // points at a disposed image.
            if (hgCache != null) hgCache.Dispose();
            hgCache = bmp;
            return bmp;
        }
        /// <summary>
        /// Copies only the clip rectangle from the cached bitmap; without a bitmap it fills with
        /// the night colour.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Bitmap bmp = HintergrundBild();
            if (bmp == null) { e.Graphics.Clear(Farben.Nacht); return; }
            // 1:1, ohne Neuskalierung.
            e.Graphics.DrawImage(bmp, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
        }
        /// <summary>
        /// Invalidates children too, so controls over the background repaint against the new
        /// bitmap; skipped while minimised.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (WindowState != FormWindowState.Minimized) Invalidate(true);
        }
        /// <summary>
        /// Scales by the larger of the two ratios so the image fills the rectangle, then centres
        /// it, letting the overflow extend past the edges. A 1000×1000 image in 1280×720 uses scale
        /// 1.28, giving 1280×1280 drawn at y offset −280.
        /// </summary>
        static void Cover(Graphics g, Image img, Rectangle r)
        {
            float s = Math.Max(r.Width / (float)img.Width, r.Height / (float)img.Height);
            float w = img.Width * s, h = img.Height * s;
            g.DrawImage(img, r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
        }
        /// <summary>
        /// Runs on a background thread. The first UI post swaps in the catalog and redraws the
        /// page; previews then download while a 400 ms throttle limits UI refreshes; a last UI post
        /// refreshes previews, updates the status, opens the start dialog and schedules the
        /// screenshot.
        /// </summary>
        void KatalogLaden(string bild)
        {
            lblStatus.Text = "Katalog wird geladen";
            new Thread(() =>
            {
                var gesamt = Stopwatch.StartNew();
                Katalog geladen = null; string fehler = null;
                // A failing load leaves geladen null and keeps the exception message for
                // katalogFehler.
                try { geladen = KatalogLader.Laden(quelle); }
                catch (Exception ex) { fehler = ex.Message; }
                long katalogMs = gesamt.ElapsedMilliseconds;
                Ui(() =>
                {
                    katalog = geladen; katalogFehler = fehler;
                    lblStatus.Text = KatalogStatus(geladen, geladen != null && geladen.Skins.Count > 0);
                    Zeigen(seite);
                    Log.Schreiben("KATALOG sichtbar ms=" + katalogMs + " skins=" + (geladen == null ? 0 : geladen.Skins.Count) + " vorschauen=folgen");
                });
                var takt = new AuffrischTakt(400);
                if (geladen != null && geladen.Skins.Count > 0)
                {
                    // Raises the HTTP connection limit to at least 8 for parallel preview
                    // downloads; a failure to change it is ignored.
                    try { if (ServicePointManager.DefaultConnectionLimit < 8) ServicePointManager.DefaultConnectionLimit = 8; } catch { }
                    // The ordering is given whether each skin's preview file already exists in the
                    // cache.
                    List<KatalogSkin> reihen = VorschauLader.Reihenfolge(geladen.Skins, s => File.Exists(VorschauCachePfad(s)));
                    int bilder = 0;
                    VorschauLader.Alle(reihen, VorschauLader.Parallel, s =>
                    {
                        // Only successful fetches are counted, using Interlocked because this
                        // callback may run on several threads at once.
                        if (!VorschauHolen(geladen, s)) return;
                        Interlocked.Increment(ref bilder);
                        // Melden decides from the tick count whether enough time has passed to
                        // post a refresh; Schluss on the UI thread closes the throttle at the end.
                        if (takt.Melden(Environment.TickCount))
                            Ui(VorschauenAuffrischen);
                    });
                    Log.Schreiben("VORSCHAU fertig ms=" + gesamt.ElapsedMilliseconds + " bilder=" + bilder
                        + " von=" + geladen.Skins.Count + " parallel=" + VorschauLader.Parallel);
                }
                Ui(() =>
                {
                    takt.Schluss();
                    VorschauenAuffrischen();
                    // The status is updated only if no other load has replaced the catalog in the
                    // meantime.
                    if (katalog == geladen) lblStatus.Text = KatalogStatus(geladen, false);
                    StartDialog();
                    BildschirmfotoNach(bild, 2500);
                });
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Gives either the unreachable message or two lines. A fresh catalog at sequence 42 with
        /// 10 skins yields "Katalog geprüft" and then "Stand 42, 10 Skins", plus ", Vorschaubilder
        /// folgen" while previews still load.
        /// </summary>
        static string KatalogStatus(Katalog k, bool vorschauenLaden)
        {
            if (k == null) return "Katalog nicht erreichbar. Bereits geladene Skins funktionieren weiter.";
            return (k.AusCache ? "Offline, letzter geprüfter Katalog" : "Katalog geprüft") + "\n" +
                "Stand " + k.Seq + ", " + k.Skins.Count + " Skins" + (vorschauenLaden ? ", Vorschaubilder folgen" : "");
        }
        /// <summary>
        /// Posts the action to the UI thread without waiting. A disposed form skips it, and errors
        /// while posting, for example during shutdown, are swallowed.
        /// </summary>
        void Ui(Action a) { try { if (!IsDisposed) BeginInvoke(a); } catch { } }
    }
}
