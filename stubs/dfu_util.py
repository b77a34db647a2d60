#!/usr/bin/env python3
"""Stand-in for dfu-util.exe: downloads the file given by -D into the simulated box's bootloader
(it needs dfu-util's driver) and restarts the box on it (-R)."""
import sys
import time

import box

file = sys.argv[sys.argv.index("-D") + 1]
try:
    with open(file, "rb") as f:
        image = f.read()
except OSError:
    print(f"dfu-util: Cannot open file {file}", file=sys.stderr)
    sys.exit(1)
print("Opening DFU capable USB device...", flush=True)
state = box.load()
if state.get("mode") != "bootloader" or state.get("driver") != "3":
    sys.exit(1)
print("ID 0471:df55")
print("Copying data from PC to DFU device")
print("Starting download: [", end="", flush=True)
for _ in range(50):
    time.sleep(0.02)  # the transfer takes its time
    print("#", end="", flush=True)
print("] finished!", flush=True)
time.sleep(0.5)
box.boot(state, image)
print("Resetting USB to switch into runtime mode", flush=True)
