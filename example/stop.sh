#!/bin/sh
# Stops the example host that example/start.sh [BASE] started.
run="$(cd "$(dirname "$0")/.." && pwd)/run/host-${1:-44300}"
for name in nginx fastcgi service; do
    [ -f "$run/$name.pid" ] && kill "$(cat "$run/$name.pid")" 2>/dev/null
    rm -f "$run/$name.pid"
done
exit 0
