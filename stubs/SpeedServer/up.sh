#!/usr/bin/env bash
# Starts the SpeedServer stand-in (see Program.cs) for runs and tests on this machine. Run as root;
# safe to run again. Works in the machine's network namespace or in a fresh `unshare -n` one.
# Usage: up.sh [--list-host NAME] [--test-host NAME] [--www DIR]
#   state (certs, pid files, logs, default www folder): $SPEEDSERVER_STATE, default /tmp/speedserver
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd)
STATE=${SPEEDSERVER_STATE:-/tmp/speedserver}
LIST_HOST=librespeed.org TEST_HOST=librespeed-test.example.net WWW=$STATE/www
while [ $# -gt 0 ]; do
  case $1 in
    --list-host) LIST_HOST=$2 ;; --test-host) TEST_HOST=$2 ;; --www) WWW=$2 ;;
    *) echo "usage: $0 [--list-host NAME] [--test-host NAME] [--www DIR]" >&2; exit 2 ;;
  esac; shift 2
done
NS=speedsrv$(stat -Lc %i /proc/self/ns/net)   # one LibreSpeed namespace per calling namespace
DLL=$HERE/bin/Release/net10.0/SpeedServer.dll CERTS=$STATE/certs MARK="# speedserver stand-in"
mkdir -p "$STATE" "$WWW"

if [ ! -f "$DLL" ] || [ -n "$(find "$HERE" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$DLL")" ]; then
  dotnet build -c Release -nologo -v q "$HERE/SpeedServer.csproj" >&2
fi
dotnet "$DLL" --certs "$CERTS"   # makes the CA once
if ! cmp -s "$CERTS/ca.crt" /usr/local/share/ca-certificates/speedserver-ca.crt; then
  cp "$CERTS/ca.crt" /usr/local/share/ca-certificates/speedserver-ca.crt
  update-ca-certificates >/dev/null
  cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
fi

{ grep -v "$MARK" /etc/hosts || true
  echo "127.0.0.1 speed.cloudflare.com fenneria.com blog.fenneria.com www.msftconnecttest.com $MARK"
  echo "203.0.113.2 $(printf '%s\n' "$TEST_HOST" "$LIST_HOST" | sort -u | tr '\n' ' ')$MARK"; } > "$STATE/hosts"
cmp -s "$STATE/hosts" /etc/hosts || cat "$STATE/hosts" > /etc/hosts   # in place: /etc/hosts may be a mount

ip link set lo up
if ! ip link show speedsrv0 >/dev/null 2>&1; then
  ip netns del "$NS" 2>/dev/null || true
  ip netns add "$NS"
  ip link add speedsrv0 type veth peer name speedsrv1 netns "$NS"
  ip addr add 203.0.113.1/24 dev speedsrv0 && ip link set speedsrv0 up
  ip -n "$NS" addr add 203.0.113.2/24 dev speedsrv1
  ip -n "$NS" link set speedsrv1 up && ip -n "$NS" link set lo up
fi

COMMON=(--certs "$CERTS" --www "$WWW" --test-host "$TEST_HOST" --list-host "$LIST_HOST")
start() {   # name, command...; keeps a running server started with the same command and build
  local pidf=$STATE/$NS-$1.pid log=$STATE/$NS-$1.log; shift
  local cmd="$* @$(stat -c %Y "$DLL")"
  if [ -f "$pidf" ] && kill -0 "$(cat "$pidf")" 2>/dev/null; then
    [ "$(cat "$pidf.cmd" 2>/dev/null)" = "$cmd" ] && return
    kill "$(cat "$pidf")"; sleep 1
  fi
  setsid "$@" >"$log" 2>&1 </dev/null & echo $! >"$pidf"; echo "$cmd" >"$pidf.cmd"
}
start main dotnet "$DLL" "${COMMON[@]}" --http 127.0.0.1:80 --https 127.0.0.1:443
start librespeed ip netns exec "$NS" dotnet "$DLL" "${COMMON[@]}" --https 203.0.113.2:443

ok() { curl -s --noproxy '*' --max-time 3 --cacert "$CERTS/ca.crt" -o /dev/null "$@"; }
for i in $(seq 60); do
  ok -f https://speed.cloudflare.com/__down?bytes=0 && ok -f http://www.msftconnecttest.com/connecttest.txt \
    && ok https://fenneria.com/ && ok -f "https://$TEST_HOST/empty.php" && ok -f "https://$LIST_HOST/servers.json" && break
  [ "$i" = 60 ] && { tail -n 20 "$STATE/$NS"-*.log >&2; echo "SpeedServer did not answer" >&2; exit 1; }
  sleep 0.5
done
echo "SpeedServer up: 127.0.0.1:80/443 (speed.cloudflare.com, fenneria.com, blog.fenneria.com, www.msftconnecttest.com)," \
  "203.0.113.2:443 in netns $NS ($TEST_HOST, list https://$LIST_HOST/servers.json); CA $CERTS/ca.crt, files $WWW"
