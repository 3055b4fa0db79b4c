#!/usr/bin/env bash
# Stops the SpeedServer stand-in that up.sh started from this network namespace and removes its
# LibreSpeed namespace. The /etc/hosts lines and the trusted CA stay (up.sh does not add them twice).
STATE=${SPEEDSERVER_STATE:-/tmp/speedserver}
NS=speedsrv$(stat -Lc %i /proc/self/ns/net)
for f in "$STATE/$NS"-*.pid; do
  [ -f "$f" ] || continue
  pid=$(cat "$f")
  if grep -q SpeedServer.dll "/proc/$pid/cmdline" 2>/dev/null; then
    kill "$pid"
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  fi
  rm -f "$f" "$f.cmd"
done
ip netns del "$NS" 2>/dev/null || true   # takes the veth pair with it
