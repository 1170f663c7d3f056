#!/usr/bin/env bash
# Startet den Ersatz des Community-Servers (server.py) im Hintergrund über https.
# Aufruf: stubs/community/start.sh <datenordner> [port] [adresse]   (Standard 8443, 127.0.0.1)
# Legt beim ersten Mal <datenordner>/tls/zertifikat.pem (selbst signiert, für die Adresse und localhost)
# an und vertraut ihm: im Speicher dieser Maschine (update-ca-certificates, braucht root; dessen
# Mono-Haken ruft cert-sync) und in Monos Speicher des Nutzers (cert-sync --user).
# Gibt als letzte Zeile die Basisadresse aus, für DALVEVIK_COMMUNITY_TEST.
set -euo pipefail
daten="$(mkdir -p "${1:?Aufruf: start.sh <datenordner> [port] [adresse]}" && cd "$1" && pwd)"
port="${2:-8443}"
adresse="${3:-127.0.0.1}"
tls="$daten/tls"

# Die Adresse steht auch als DNS-Name darin: Mono prüft eine IP-Adresse nur gegen DNS-Namen.
# Der Name trägt die Zeit, damit ein neues Zertifikat nicht mit einem alten gleichen Namens kollidiert.
if [ ! -f "$tls/zertifikat.pem" ]; then
    mkdir -p "$tls"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=DalveVik Community Ersatz $adresse $(date +%s)" \
        -addext "subjectAltName=IP:$adresse,DNS:$adresse,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$tls/schluessel.pem" -out "$tls/zertifikat.pem" 2>/dev/null
fi
if [ "$(id -u)" = 0 ]; then
    cp "$tls/zertifikat.pem" /usr/local/share/ca-certificates/dalvevik-community.crt
    update-ca-certificates >&2
fi
cert-sync --quiet --user "$tls/zertifikat.pem" >&2

# Ein früher hier gestarteter Server auf demselben Datenordner wird ersetzt.
if [ -f "$daten/server.pid" ] && kill -0 "$(cat "$daten/server.pid")" 2>/dev/null; then
    kill "$(cat "$daten/server.pid")"; sleep 0.5
fi
nohup python3 "$(dirname "$0")/server.py" "$daten" "$port" "$adresse" >>"$daten/server.log" 2>&1 &
echo $! >"$daten/server.pid"
for _ in $(seq 50); do
    if curl -sf --cacert "$tls/zertifikat.pem" "https://$adresse:$port/v1/status" >/dev/null; then
        echo "https://$adresse:$port"; exit 0
    fi
    sleep 0.2
done
echo "Der Community-Ersatz startet nicht, siehe $daten/server.log" >&2; exit 1
