#!/bin/bash
# Stand-in for the radio station, for local testing only: stops what start.sh started.
# Usage: stop.sh [run-folder]   (or STATION_RUN=...; default /tmp/station-stub)
RUN="${1:-${STATION_RUN:-/tmp/station-stub}}"
for f in ezstream icecast; do
  if [ -f "$RUN/$f.pid" ]; then
    pid="$(cat "$RUN/$f.pid")"
    kill "$pid" 2>/dev/null && echo "stopped $f ($pid)"
    for i in $(seq 25); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    rm -f "$RUN/$f.pid"
  fi
done
