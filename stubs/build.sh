#!/bin/sh
# Builds the program and the stand-ins: libadvapi32.so and libmpr.so into stubs/lib, and the
# launcher as GaldaRex beside GaldaRex.exe. Run from the project's root.
set -e
dotnet build src -v q -nologo
mkdir -p stubs/lib
gcc -shared -fPIC -O2 -o stubs/lib/libadvapi32.so stubs/advapi32.c
gcc -shared -fPIC -O2 -o stubs/lib/libmpr.so stubs/mpr.c
gcc -O2 -o src/bin/Debug/net48/GaldaRex stubs/launcher.c $(pkg-config --cflags --libs mono-2)
