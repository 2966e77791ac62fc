#!/bin/sh
# Stand-in for the two serial cables: two socat pseudo-terminal pairs, the thermometer reader's
# (/tmp/frigo/in <-> /tmp/frigo/thermometers) and the relay's (/tmp/frigo/out <-> /tmp/frigo/relay),
# and /tmp/frigo/ptyioctl.so, which FrigoAlarm needs in LD_PRELOAD to open a pty as a serial port.
set -e
dir=/tmp/frigo
mkdir -p $dir
gcc -shared -fPIC -o $dir/ptyioctl.so "$(dirname "$0")/ptyioctl.c" -ldl
for pair in in:thermometers out:relay; do
  a=$dir/${pair%%:*}; b=$dir/${pair#*:}
  [ -e "$a" ] && [ -e "$b" ] && continue
  rm -f "$a" "$b"
  socat pty,link=$a,raw,echo=0 pty,link=$b,raw,echo=0 &
  while [ ! -e "$a" ] || [ ! -e "$b" ]; do sleep 0.1; done
done
