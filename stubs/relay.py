#!/usr/bin/env python3
# Stand-in for the relay: reads the relay's end of the serial line (default /tmp/frigo/relay) and
# prints each 3-byte command in hex, "ff 01 01" for on and "ff 01 00" for off.
import os, sys

fd = os.open(sys.argv[1] if len(sys.argv) > 1 else "/tmp/frigo/relay", os.O_RDONLY)
buf = b""
while True:
    data = os.read(fd, 64)
    if not data:
        break
    buf += data
    while len(buf) >= 3:
        print(buf[:3].hex(" "), flush=True)
        buf = buf[3:]
