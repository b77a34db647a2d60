#!/bin/sh
# Stand-in layout (see README): makes the folder given, a build's output folder, a run folder for
# the program under Mono: the simulated box's HID library.
set -e
stubs=$(dirname "$(readlink -f "$0")")
cd "$1"
gcc -shared -fPIC -o libhidapi.so "$stubs/hidapi.c"
