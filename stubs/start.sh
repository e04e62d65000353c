#!/bin/sh
# The start command on this machine: builds the program and the stand-ins for Windows, starts the
# SMB port stand-in and the program through the launcher, under Xvfb where no display is set.
set -e
cd "$(dirname "$0")/.."
sh stubs/build.sh
export LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$PWD/stubs:$PATH" MONO_IOMAP=all
python3 stubs/smb445.py & smb=$!
trap 'kill $smb 2>/dev/null' EXIT
if [ -n "$DISPLAY" ]; then src/bin/Debug/net48/GaldaRex "$@"; else xvfb-run -a src/bin/Debug/net48/GaldaRex "$@"; fi
