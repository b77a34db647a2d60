#!/usr/bin/env python3
"""Stand-in for DFUAPP.exe: downloads the file given by /f into the simulated box's bootloader
(it needs DFUAPP's driver) and restarts the box on it; with /l it logs to that file in its own
folder, else to standard output."""
import os
import sys
import time

import box

BLOCK = 64
options = dict(zip(sys.argv[1::2], sys.argv[2::2]))
log = sys.stdout
if "/l" in options:
    log = open(os.path.join(os.path.dirname(os.path.realpath(sys.argv[0])), options["/l"]), "w")


def say(line):
    log.write(line + "\n")
    log.flush()


try:
    with open(options["/f"], "rb") as f:
        image = f.read()
except (KeyError, OSError):
    say("An error has occurred.")
    sys.exit(1)
say("Opening DFU capable USB device...")
state = box.load()
if state.get("mode") != "bootloader" or state.get("driver") != "2":
    time.sleep(1)  # the time it looks for the device
    sys.exit(1)
say("Device found: VID 0471 PID DF55")
for _ in range(0, len(image), BLOCK):
    say("Device has received a block and is waiting for the host to solicit the status via DFU_GETSTATUS")
say("Device Reset after Download successful")
box.boot(state, image)
time.sleep(0.5)
