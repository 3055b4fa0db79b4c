#!/usr/bin/env bash
# Builds everything and runs the tests: the solution, the stand-in servers of stubs/SpeedServer (built here,
# where the package registry is reachable; up.sh then only starts them), then the tests in a network
# namespace of their own (only lo, nothing outside this machine) with those servers started in it.
# Xvfb runs with -noreset: it otherwise resets when its last client disconnects and refuses connections
# meanwhile (the idle-time stand-in opens and closes one per call, beside the tests' forms).
# /sys is mounted afresh in a mount namespace of its own: Mono reads an interface's state (up or not) from
# /sys/class/net, which otherwise shows the machine's interfaces. The namespaces need root (sudo otherwise).
set -euo pipefail
cd "$(dirname "$0")"
SUDO=""; [ "$(id -u)" -eq 0 ] || SUDO="sudo"

dotnet build NetworkSpeedMonitor.sln
dotnet build -c Release stubs/SpeedServer/SpeedServer.csproj
$SUDO env "PATH=$PATH" unshare -n -m bash -c 'mount -t sysfs sysfs /sys && ip link set lo up && stubs/SpeedServer/up.sh && xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" dotnet test NetworkSpeedMonitor.sln --no-build; rc=$?; stubs/SpeedServer/down.sh; exit $rc'
