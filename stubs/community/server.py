#!/usr/bin/env python3
# Ein Ersatz (stand-in) für den Community-Server von DalveVik Skins (https://api.galerie.example),
# geschrieben nach den Aufrufen von CommunityKlient (001_AlreZo/src/DalveVik.Skins/CommunityKlient.cs). Nur die Wege,
# die der Client ruft: /v1/status, /v1/install, /v1/uploads, /v1/community, /v1/community/{id}/melden
# und die Dateien hinter `datei`/`vorschau`. Speichert echt auf der Platte im Datenordner. Ohne
# Inhaltsfilter: ein Upload ist sofort öffentlich. Liegt die Datei <daten>/pausiert, ist das Teilen
# pausiert (503 pausiert). Aufruf: server.py <datenordner> <port> [adresse]; start.sh startet ihn.
import hashlib, json, os, re, secrets, ssl, struct, sys, tempfile, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATEN = os.path.abspath(sys.argv[1])
DATEIEN = os.path.join(DATEN, "dateien")
STAND = os.path.join(DATEN, "stand.json")
TOR = threading.Lock()
MAX = {"bild": 15 << 20, "video": 95 << 20, "vorschau": 1 << 20}
TEXT_PAUSIERT = "Das Teilen ist gerade pausiert. Bitte versuche es später noch einmal."
HINWEIS = ("Danke! Dein Beitrag wird vor der Veröffentlichung von einem strengen KI-Inhaltsfilter geprüft. "
           "Das kann eine Weile dauern, deshalb erscheint er nicht sofort.")


def laden():
    if not os.path.exists(STAND):
        return {"nr": 0, "installs": {}, "uploads": []}
    with open(STAND, encoding="utf-8") as f:
        return json.load(f)


def speichern(s):
    with open(STAND + ".neu", "w", encoding="utf-8") as f:
        json.dump(s, f, ensure_ascii=False)
    os.replace(STAND + ".neu", STAND)


def art(kopf):
    """Format aus den ersten Bytes und, wo lesbar, Breite/Höhe bzw. Dauer."""
    if kopf[:8] == b"\x89PNG\r\n\x1a\n" and len(kopf) >= 24:
        b, h = struct.unpack(">II", kopf[16:24])
        return "png", b, h
    if kopf[:3] == b"\xff\xd8\xff":
        i = 2
        while i + 9 < len(kopf) and kopf[i] == 0xFF:
            m, n = kopf[i + 1], struct.unpack(">H", kopf[i + 2:i + 4])[0]
            if 0xC0 <= m <= 0xCF and m not in (0xC4, 0xC8, 0xCC):
                h, b = struct.unpack(">HH", kopf[i + 5:i + 9])
                return "jpg", b, h
            i += 2 + n
        return "jpg", 0, 0
    if kopf[4:8] == b"ftyp":
        return "mp4", 0, 0
    return None, 0, 0


def mp4_dauer_ms(pfad):
    """Dauer aus moov/mvhd, 0 wenn nicht lesbar."""
    with open(pfad, "rb") as f:
        ende, pos = os.path.getsize(pfad), 0
        while pos + 8 <= ende:
            f.seek(pos)
            g, t = struct.unpack(">I4s", f.read(8))
            k = 8
            if g == 1:
                g, k = struct.unpack(">Q", f.read(8))[0], 16
            elif g == 0:
                g = ende - pos
            if g < k:
                return 0
            if t == b"moov":
                sp = pos + k
                while sp + 8 <= pos + g:
                    f.seek(sp)
                    g2, t2 = struct.unpack(">I4s", f.read(8))
                    if t2 == b"mvhd":
                        m = f.read(32)
                        skala, dauer = struct.unpack(">IQ", m[20:32]) if m[0] == 1 else struct.unpack(">II", m[12:20])
                        return dauer * 1000 // skala if skala else 0
                    if g2 < 8:
                        return 0
                    sp += g2
                return 0
            pos += g
    return 0


class Fehler(Exception):
    def __init__(self, status, fehler, text):
        self.status, self.fehler, self.text = status, fehler, text


class Anfrage(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, f, *a):
        sys.stderr.write("%s %s\n" % (time.strftime("%H:%M:%S"), f % a))

    def do_GET(self): self.bearbeiten("GET")
    def do_POST(self): self.bearbeiten("POST")
    def do_DELETE(self): self.bearbeiten("DELETE")

    def bearbeiten(self, methode):
        url = urllib.parse.urlsplit(self.path)
        frage = urllib.parse.parse_qs(url.query)
        weg = methode + " " + url.path
        self.rest = int(self.headers.get("Content-Length") or 0)
        try:
            if methode == "GET" and url.path.startswith("/dateien/"):
                return self.datei(url.path[9:])
            if weg == "GET /v1/status":
                a = self.status()
            elif weg == "POST /v1/install":
                a = self.anmelden()
            elif weg == "DELETE /v1/install":
                a = self.abmelden()
            elif weg == "POST /v1/uploads":
                a = self.hochladen()
            elif weg == "GET /v1/uploads":
                a = self.meine()
            elif methode == "DELETE" and re.fullmatch(r"/v1/uploads/[0-9a-f]{16}", url.path):
                a = self.zurueckziehen(url.path[12:])
            elif weg == "GET /v1/community":
                a = self.galerie(frage)
            elif methode == "POST" and re.fullmatch(r"/v1/community/[0-9a-f]{16}/melden", url.path):
                a = self.melden(url.path[14:30])
            else:
                raise Fehler(404, "unbekannt", "Diese Adresse gibt es nicht.")
            self.antworten(200, dict(ok=True, **a))
        except Fehler as f:
            self.antworten(f.status, {"ok": False, "fehler": f.fehler, "text": f.text})
        except Exception as f:
            self.log_error("%r", f)
            self.antworten(500, {"ok": False, "fehler": "intern", "text": None})

    # --- Antworten und Eingaben ---

    def antworten(self, status, daten):
        self.verwerfen()
        roh = json.dumps(daten, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(roh)))
        self.end_headers()
        self.wfile.write(roh)

    def lesen(self, n):
        n = min(n, self.rest)
        self.rest -= n
        return self.rfile.read(n)

    def verwerfen(self):
        # Den Rest des Körpers lesen, damit der Client nicht beim Senden abbricht.
        while self.rest > 0:
            self.lesen(1 << 16)

    def json_koerper(self):
        try:
            return json.loads(self.lesen(64 << 10) or b"{}")
        except ValueError:
            raise Fehler(400, "json", "Die Anfrage ist unlesbar.")

    def basis(self):
        return "https://" + self.headers.get("Host", "%s:%d" % self.server.server_address)

    def install(self, s):
        m = re.fullmatch(r"Bearer ([A-Za-z0-9_-]{10,40})\.([A-Za-z0-9_-]{30,60})", self.headers.get("Authorization", ""))
        i = s["installs"].get(m.group(1)) if m else None
        if not i or i["schluessel"] != hashlib.sha256(m.group(2).encode()).hexdigest():
            raise Fehler(401, "anmeldung", "Die Anmeldung bei der Community ist abgelaufen. Bitte noch einmal versuchen.")
        return m.group(1)

    # --- Wege ---

    def status(self):
        pausiert = os.path.exists(os.path.join(DATEN, "pausiert"))
        return {"teilen": not pausiert, "text": TEXT_PAUSIERT if pausiert else None, "hinweis_pruefung": HINWEIS,
                "grenzen": {"bild_mb": 15, "video_mb": 95, "video_sek": 120}}

    def anmelden(self):
        self.json_koerper()
        kennung, geheim = secrets.token_urlsafe(12), secrets.token_urlsafe(32)
        with TOR:
            s = laden()
            s["installs"][kennung] = {"schluessel": hashlib.sha256(geheim.encode()).hexdigest(), "erstellt": int(time.time())}
            speichern(s)
        return {"install_id": kennung, "token": kennung + "." + geheim}

    def abmelden(self):
        with TOR:
            s = laden()
            kennung = self.install(s)
            self.loeschen(s, [u for u in s["uploads"] if u["install"] == kennung])
            del s["installs"][kennung]
            speichern(s)
        return {"text": "Deine Community-Daten wurden gelöscht."}

    def hochladen(self):
        with TOR:
            kennung = self.install(laden())
        typ = self.headers.get("X-Typ", "")
        if typ not in MAX:
            raise Fehler(400, "typ", "Unbekannte Art.")
        if self.headers.get("X-Rechte") != "ja":
            raise Fehler(400, "rechte", "Bitte bestätige, dass du die Rechte an der Datei hast.")
        if os.path.exists(os.path.join(DATEN, "pausiert")):
            raise Fehler(503, "pausiert", TEXT_PAUSIERT)
        titel = urllib.parse.unquote(self.headers.get("X-Titel", "")).strip()
        if typ != "vorschau" and not 2 <= len(titel) <= 60:
            raise Fehler(400, "titel", "Bitte gib einen Titel mit 2 bis 60 Zeichen ein.")
        if self.rest > MAX[typ]:
            raise Fehler(413, "zu_gross", "Die Datei ist zu groß.")
        os.makedirs(DATEIEN, exist_ok=True)
        sha, kopf = hashlib.sha256(), b""
        with tempfile.NamedTemporaryFile(dir=DATEIEN, delete=False) as t:
            while self.rest > 0:
                b = self.lesen(1 << 16)
                if not b:
                    break
                sha.update(b); t.write(b)
                kopf = kopf if len(kopf) >= 1 << 16 else (kopf + b)[:1 << 16]
        try:
            if self.rest > 0 or sha.hexdigest() != self.headers.get("X-Inhalt-SHA256", "").lower():
                raise Fehler(400, "pruefsumme", "Die Datei kam nicht vollständig an.")
            fmt, breite, hoehe = art(kopf)
            if fmt is None or (typ == "video") != (fmt == "mp4"):
                raise Fehler(415, "format", "Erlaubt sind JPG, PNG und MP4 (H.264).")
            dauer = mp4_dauer_ms(t.name) if fmt == "mp4" else 0
            if typ == "video" and not 0 < dauer <= 120000:
                raise Fehler(400, "dauer", "Das Video ist länger als 120 Sekunden oder seine Länge ist unlesbar.")
            with TOR:
                s = laden()
                eltern = self.headers.get("X-Eltern") or None
                if typ == "vorschau" and not any(u["id"] == eltern and u["install"] == kennung for u in s["uploads"]):
                    raise Fehler(404, "eltern", "Der Beitrag zu dieser Vorschau fehlt.")
                s["nr"] += 1
                u = {"id": secrets.token_hex(8), "nr": s["nr"], "install": kennung, "typ": typ, "titel": titel or None,
                     "format": fmt, "breite": breite, "hoehe": hoehe, "dauer_ms": dauer, "bytes": os.path.getsize(t.name),
                     "erstellt": int(time.time()), "eltern": eltern, "status": "oeffentlich"}
                os.replace(t.name, os.path.join(DATEIEN, u["id"] + "." + fmt))
                s["uploads"].append(u)
                speichern(s)
        finally:
            if os.path.exists(t.name):
                os.remove(t.name)
        return {"id": u["id"], "status": u["status"], "status_text": "In der Community sichtbar",
                "item": self.upload(u)}

    def upload(self, u):
        return {k: u[k] for k in ("id", "typ", "titel", "status", "erstellt", "eltern")}

    def meine(self):
        with TOR:
            s = laden()
            kennung = self.install(s)
        return {"items": [self.upload(u) for u in s["uploads"] if u["install"] == kennung]}

    def loeschen(self, s, weg):
        for k in weg:
            p = os.path.join(DATEIEN, k["id"] + "." + k["format"])
            if os.path.exists(p):
                os.remove(p)
        s["uploads"] = [u for u in s["uploads"] if u not in weg]

    def zurueckziehen(self, id):
        with TOR:
            s = laden()
            kennung = self.install(s)
            u = next((u for u in s["uploads"] if u["id"] == id and u["install"] == kennung), None)
            if u is None:
                raise Fehler(404, "nicht_gefunden", "Diesen Upload gibt es nicht (mehr).")
            self.loeschen(s, [u] + [k for k in s["uploads"] if k["eltern"] == id])
            speichern(s)
        return {"text": "Zurückgezogen und gelöscht."}

    def galerie(self, frage):
        try:
            anzahl = max(1, min(100, int(frage.get("anzahl", ["60"])[0])))
            vor = int(frage.get("vor", ["0"])[0])
        except ValueError:
            raise Fehler(400, "anfrage", "Die Anfrage ist unlesbar.")
        typ = frage.get("typ", [None])[0]
        with TOR:
            s = laden()
        alle = [u for u in s["uploads"] if u["typ"] != "vorschau" and u["status"] == "oeffentlich"
                and (typ is None or u["typ"] == typ) and (vor <= 0 or u["nr"] < vor)]
        alle.sort(key=lambda u: -u["nr"])
        seite, b = alle[:anzahl], self.basis()
        items = []
        for u in seite:
            v = u if u["typ"] == "bild" else next((k for k in s["uploads"] if k["eltern"] == u["id"]), None)
            e = {k: u[k] for k in ("id", "typ", "titel", "format", "breite", "hoehe", "dauer_ms", "bytes")}
            e.update(freigegeben=u["erstellt"], datei=b + "/dateien/" + u["id"] + "." + u["format"],
                     vorschau=b + "/dateien/" + v["id"] + "." + v["format"] if v else None)
            items.append(e)
        return {"items": items, "weiter": seite[-1]["nr"] if len(alle) > anzahl else None}

    def melden(self, id):
        grund = str(self.json_koerper().get("grund") or "").strip()[:300]
        with TOR:
            s = laden()
            kennung = self.install(s)
            if not any(u["id"] == id and u["typ"] != "vorschau" for u in s["uploads"]):
                raise Fehler(404, "nicht_gefunden", "Diesen Eintrag gibt es nicht (mehr).")
            if not grund:
                raise Fehler(400, "grund", "Bitte gib einen Grund an.")
            with open(os.path.join(DATEN, "meldungen.jsonl"), "a", encoding="utf-8") as f:
                f.write(json.dumps({"id": id, "install": kennung, "grund": grund, "am": int(time.time())}, ensure_ascii=False) + "\n")
        return {"text": "Danke, wir sehen uns das an."}

    def datei(self, name):
        p = os.path.join(DATEIEN, name)
        if not re.fullmatch(r"[0-9a-f]{16}\.(jpg|png|mp4)", name) or not os.path.isfile(p):
            raise Fehler(404, "nicht_gefunden", "Diese Datei gibt es nicht (mehr).")
        with open(p, "rb") as f:
            self.send_response(200)
            self.send_header("Content-Type", {"jpg": "image/jpeg", "png": "image/png", "mp4": "video/mp4"}[name[-3:]])
            self.send_header("Content-Length", str(os.fstat(f.fileno()).st_size))
            self.end_headers()
            while b := f.read(1 << 16):
                self.wfile.write(b)


if __name__ == "__main__":
    os.makedirs(DATEIEN, exist_ok=True)
    server = ThreadingHTTPServer((sys.argv[3] if len(sys.argv) > 3 else "127.0.0.1", int(sys.argv[2])), Anfrage)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.path.join(DATEN, "tls", "zertifikat.pem"), os.path.join(DATEN, "tls", "schluessel.pem"))
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
