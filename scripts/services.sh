#!/usr/bin/env bash
# Installs (when missing) and starts on 127.0.0.1 what the program and its tests need: Redis and
# the stand-in servers.
set -euo pipefail

if ! command -v redis-server >/dev/null 2>&1; then
  apt-get update -qq
  apt-get install -y -qq redis-server >/dev/null
fi
if ! redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1; then
  redis-server --daemonize yes --bind 127.0.0.1 --port 6379 --save "" --appendonly no >/dev/null
  for _ in $(seq 50); do redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1 && break; sleep 0.1; done
fi

# The stand-in servers of stubs/standins (language model), on 127.0.0.1:8787.
if ! (exec 3<>/dev/tcp/127.0.0.1/8787) 2>/dev/null; then
  nohup /usr/bin/python3 stubs/standins/server.py 8787 >/tmp/orion-standins.log 2>&1 &
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8787) 2>/dev/null && break; sleep 0.1; done
fi
