#!/bin/sh
# Runs FrigoAlarm here with its stand-ins: builds the program and the browser engine stand-in, starts
# the serial lines, the relay stand-in (its commands in /tmp/frigo/relay.log) and the SMS gateway
# stand-in on 127.0.0.1:$SMS_PORT (user $SMS_USER, password $SMS_PASSWORD, messages in
# /tmp/frigo/sms.txt), then starts the program from its output folder, under Xvfb when there is no
# display. The page's calls to window.external are typed on standard input (see README).
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
out=$top/src/bin/Debug/net48
SMS_PORT=${SMS_PORT:-8025} SMS_USER=${SMS_USER:-frigo} SMS_PASSWORD=${SMS_PASSWORD:-frigo}
dotnet build -v q "$top/src" >&2
dotnet build -v q "$top/stubs/mono-webkit" -o "$out" >&2
"$top/stubs/serial-lines.sh"
pkill -f "stubs/(relay|sms-gateway).py" || true
python3 "$top/stubs/relay.py" /tmp/frigo/relay >> /tmp/frigo/relay.log &
python3 "$top/stubs/sms-gateway.py" "$SMS_PORT" "$SMS_USER" "$SMS_PASSWORD" /tmp/frigo/sms.txt >> /tmp/frigo/sms.log &
cd "$out"
set -- env PATH="$top/stubs:$PATH" MONO_BROWSER_ENGINE=webkit LD_PRELOAD=/tmp/frigo/ptyioctl.so mono FrigoAlarm.exe
[ -n "$DISPLAY" ] || set -- xvfb-run -a -s "-screen 0 1024x768x24" "$@"
exec "$@"
