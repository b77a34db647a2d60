#!/bin/sh
# Stand-in layout (see README): makes the folder given, a build's output folder, a run folder for
# the program under Mono: the simulated box's HID library, the tool stand-ins in Tools/ and under
# the names with a backslash that the program starts them by, and the package's sample images.
set -e
stubs=$(dirname "$(readlink -f "$0")")
cd "$1"
gcc -shared -fPIC -o libhidapi.so "$stubs/hidapi.c"
mkdir -p Tools
cp "$stubs/box.py" "$stubs/FpgaProgrammer.ebn" Tools/
for tool in DFUAPP:dfuapp dfu-util:dfu_util dpinst:dpinst "STAPL Player:stapl_player"; do
  cp "$stubs/${tool#*:}.py" "Tools/${tool%:*}.exe"
  chmod +x "Tools/${tool%:*}.exe"
  ln -sfn "Tools/${tool%:*}.exe" "Tools\\${tool%:*}.exe"
done
ln -sfn Tools 'Tools\'
cp "$stubs"/*.bin "$stubs"/*.stp .
