#!/usr/bin/env bash
# The test command: builds the stand-ins and the solution, then runs every test under Mono
# inside Xvfb (the dialog tests need a display).
set -e
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
bash stubs/build.sh
dotnet build Security.sln
xvfb-run -a dotnet test Security.sln --no-build
