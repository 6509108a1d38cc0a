#!/usr/bin/env bash
# Starts the example program BiDiBLibBeispiel against the stand-in BiDiB node (stubs/BiDiBNode)
# on a pseudo-terminal pair made by socat. Needs a display (on a machine without one:
# xvfb-run -a bash run-example.sh).
set -e
cd "$(dirname "$0")"
dotnet build BiDiB.slnx -v q -nologo
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/libptymodem.so stubs/ptymodem.c -ldl
dir=$(mktemp -d)
socat pty,raw,echo=0,link="$dir/node" pty,raw,echo=0,link="$dir/host" &
socat_pid=$!
trap 'kill $socat_pid $node_pid 2>/dev/null; rm -rf "$dir"' EXIT
while [ ! -e "$dir/host" ]; do sleep 0.1; done
mono stubs/BiDiBNode/bin/Debug/net48/BiDiBNode.exe "$dir/node" &
node_pid=$!
# The program reads UserData/config/GlobalConfig.bidibc beside its exe; point Comport at the pty.
exe=002_BiDiBLibBeispiel/bin/Debug/net48
cfg=$exe/UserData/config/GlobalConfig.bidibc
mkdir -p "$exe/UserData/config"
if [ -f "$cfg" ] && grep -q 'Name="Comport"' "$cfg"; then
  sed -i "s|Name=\"Comport\" Value=\"[^\"]*\"|Name=\"Comport\" Value=\"$dir/host\"|" "$cfg"
else
  printf '<?xml version="1.0" encoding="utf-8"?>\n<Config>\n  <Parameter Name="Comport" Value="%s" />\n</Config>\n' "$dir/host" > "$cfg"
fi
MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/bin/libptymodem.so" mono "$exe/BiDiBLibBeispiel.exe"
