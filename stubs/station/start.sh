#!/bin/bash
# Stand-in for the radio station, for local testing only.
# Starts icecast2 on 127.0.0.1:8000 and ezstream looping robot36.mp3 to /stream.mp3.
# Usage: start.sh [run-folder]   (or STATION_RUN=...; default /tmp/station-stub). Stop with stop.sh.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
RUN="${1:-${STATION_RUN:-/tmp/station-stub}}"
mkdir -p "$RUN/log" "$RUN/web"
RUN="$(cd "$RUN" && pwd)"

for f in icecast ezstream; do
  if [ -f "$RUN/$f.pid" ] && kill -0 "$(cat "$RUN/$f.pid")" 2>/dev/null; then
    echo "already running ($f pid $(cat "$RUN/$f.pid")); run stop.sh first" >&2; exit 1
  fi
done

if curl -s -o /dev/null --max-time 2 http://127.0.0.1:8000/; then echo "port 8000 already in use" >&2; exit 1; fi

cp /usr/share/icecast2/web/* "$RUN/web/"
cp "$HERE/messages.txt" "$RUN/web/messages.txt"   # served copy; edit it while running
sed "s|@RUN@|$RUN|g" "$HERE/icecast.xml" > "$RUN/icecast.xml"
sed "s|@MP3@|$HERE/robot36.mp3|g" "$HERE/ezstream.xml" > "$RUN/ezstream.xml"
chmod 600 "$RUN/ezstream.xml"          # ezstream warns about world-readable configs
chown icecast2:icecast "$RUN/log"      # icecast drops root and writes its logs as icecast2
chmod 755 "$RUN" "$RUN/web"; chmod 644 "$RUN/web/"*

nohup icecast2 -c "$RUN/icecast.xml" > "$RUN/icecast.out" 2>&1 &
echo $! > "$RUN/icecast.pid"
for i in $(seq 50); do curl -sf -o /dev/null http://127.0.0.1:8000/status-json.xsl && break; sleep 0.2; done
curl -sf -o /dev/null http://127.0.0.1:8000/status-json.xsl || { echo "icecast did not start, see $RUN" >&2; exit 1; }

nohup ezstream -q -c "$RUN/ezstream.xml" > "$RUN/ezstream.out" 2>&1 &
echo $! > "$RUN/ezstream.pid"
stream_up() { [ "$(curl -s -o /dev/null --max-time 1 -w '%{http_code}' http://127.0.0.1:8000/stream.mp3 || true)" = 200 ]; }
for i in $(seq 50); do stream_up && break; sleep 0.2; done
stream_up || { echo "stream not up, see $RUN" >&2; exit 1; }

echo "icecast2 pid $(cat "$RUN/icecast.pid"), ezstream pid $(cat "$RUN/ezstream.pid"), run folder $RUN"
echo "stream: http://127.0.0.1:8000/stream.mp3  messages: http://127.0.0.1:8000/messages.txt"
