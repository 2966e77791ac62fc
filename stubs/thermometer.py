#!/usr/bin/env python3
# Stand-in for the thermometer reader: writes one reading for ID (12 characters) and TEMPERATURE
# (degrees) in the reader's format to its end of the serial line (default /tmp/frigo/thermometers).
# usage: thermometer.py ID TEMPERATURE [DEVICE]
import sys

tid, temp = sys.argv[1], float(sys.argv[2])
dev = sys.argv[3] if len(sys.argv) > 3 else "/tmp/frigo/thermometers"
if len(tid) != 12:
    sys.exit("the id must have 12 characters")
value = "%04X" % (round(temp * 100) & 0xFFFF)  # signed hundredths of a degree, 16 bits
with open(dev, "wb", buffering=0) as f:
    f.write(("@\rI000000%s00\rV00%s00\r$\r" % (tid, value)).encode("ascii"))
