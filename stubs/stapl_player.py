#!/usr/bin/env python3
"""Stand-in for STAPL Player.exe: runs the action given by -a (DEVICE_INFO, ERASE, PROGRAM) of the
STAPL file given last on the FPGA of the simulated box, which must be in FPGA-programming mode.
The FPGA's state is the box's idcode (hex) and checksum (hex, FFFF when blank)."""
import sys

import box


def finish(code, text):
    print(f"Exit code = {code}... {text}")
    sys.exit(code)


action = next(arg[2:] for arg in sys.argv[1:] if arg.startswith("-a"))
try:
    with open(sys.argv[-1], "rb") as f:
        image = f.read()
except OSError:
    finish(1, f"Could not open file {sys.argv[-1]}")
state = box.load()
if state.get("mode") != "fpga":
    finish(2, "No device found on the JTAG chain")
print(f"Action: {action}")
if action == "DEVICE_INFO":
    print(f'Export: key = "IDCODE", value = HEX {state.get("idcode", "00000000")}')
    print(f"Design CHECKSUM: {state.get('checksum', 'FFFF')}")
elif action == "ERASE":
    state["checksum"] = "FFFF"
    box.save(state)
    print("Completed erase")
elif action == "PROGRAM":
    for percent in range(10, 101, 10):
        print(f"PERCENT_DONE = {percent}")
    print("Verifying FPGA Array")
    state["checksum"] = f"{sum(image) & 0xFFFF:04X}"
    box.save(state)
    print("Verifying FPGA Array -- pass")
else:
    finish(3, f"Unknown action {action}")
finish(0, "Success")
