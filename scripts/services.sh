#!/usr/bin/env bash
# Installs (when missing) and starts on 127.0.0.1 what the program and its tests need: Redis, a mail
# server (aiosmtpd, keeping what it receives in the maildir /tmp/orion-mail), the stand-in servers,
# and a font for invoice PDFs.
set -euo pipefail

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 50); do listening "$1" && return; sleep 0.1; done; }

missing=()
command -v redis-server >/dev/null 2>&1 || missing+=(redis-server)
/usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || missing+=(python3-aiosmtpd)
[ -d /usr/share/fonts/truetype/dejavu ] || missing+=(fonts-dejavu-core)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  apt-get install -y -qq "${missing[@]}" >/dev/null
fi
if ! redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1; then
  redis-server --daemonize yes --bind 127.0.0.1 --port 6379 --save "" --appendonly no >/dev/null
  wait_for 6379
fi

# The stand-in servers of stubs/standins (language model, Stripe), on 127.0.0.1:8787.
if ! listening 8787; then
  nohup /usr/bin/python3 stubs/standins/server.py 8787 >/tmp/orion-standins.log 2>&1 &
  wait_for 8787
fi

# The mail server for invoices, on 127.0.0.1:2525.
if ! listening 2525; then
  mkdir -p /tmp/orion-mail/cur /tmp/orion-mail/new /tmp/orion-mail/tmp
  nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox /tmp/orion-mail >/tmp/orion-mail.log 2>&1 &
  wait_for 2525
fi
