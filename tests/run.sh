#!/bin/sh
# Builds the program, the stand-ins and the tests, then runs the tests under Mono (under Xvfb where
# no display is set) with the stand-ins for Windows loaded and the program's data in a fresh folder.
set -e
cd "$(dirname "$0")/.."
sh stubs/build.sh
dotnet build tests -v q -nologo
export LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$PWD/stubs:$PATH" MONO_IOMAP=all
export WINDOWS_STUB_DIR="$(mktemp -d)" XDG_DATA_HOME="$(mktemp -d)"
python3 stubs/smb445.py & smb=$!
trap 'kill $smb 2>/dev/null' EXIT
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
if [ -n "$DISPLAY" ]; then mono "$runner" tests/bin/Debug/net48/GaldaRex.Tests.dll; else xvfb-run -a mono "$runner" tests/bin/Debug/net48/GaldaRex.Tests.dll; fi
