#!/usr/bin/env bash
# Builds the native stand-ins (stubs/win32, stubs/thevault3cmdline) into stubs/bin.
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -o bin/libwin32.so win32/win32.c
gcc -O2 -o bin/thevault3cmdline.exe thevault3cmdline/thevault3cmdline.c
