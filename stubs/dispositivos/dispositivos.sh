#!/usr/bin/env bash
# Starts (or stops) the network devices' stand-ins: one Debian snmpd instance per *.conf beside
# this script, each on the loopback address that its file names, UDP 161 (needs root).
# Usage: dispositivos.sh start|stop
set -euo pipefail
PATH="$PATH:/usr/sbin"
aqui=$(cd "$(dirname "$0")" && pwd)
run="$aqui/.run"
mkdir -p "$run"
for conf in "$aqui"/*.conf; do
  nome=$(basename "$conf" .conf)
  pid="$run/$nome.pid"
  if [ -f "$pid" ]; then
    antigo=$(cat "$pid")
    kill "$antigo" 2>/dev/null || true
    while kill -0 "$antigo" 2>/dev/null; do sleep 0.1; done
    rm -f "$pid"
  fi
  if [ "${1:-start}" = start ]; then
    mkdir -p "$run/$nome"
    MIBS= MIBDIRS=/nonexistent snmpd -C -c "$conf" -p "$pid" --persistentDir="$run/$nome" -Lf "$run/$nome.log" -I -smux
  fi
done
