#!/usr/bin/env python3
"""Stand-in for the driver installer (dpinst.exe): installs the bootloader driver of the folder
given by /path (DFUAPP or dfu-util) for the simulated box: the box gets it at once, and the
installer then takes a few seconds to finish, as a real one does."""
import sys
import time

import box

state = box.load()
if state:
    state["driver"] = "3" if sys.argv[sys.argv.index("/path") + 1] == "dfu-util" else "2"
    box.save(state)
time.sleep(5)
