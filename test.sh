#!/bin/bash
# Builds the launcher, its stand-ins and tests, and runs the tests under Mono in a virtual X display.
set -e
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/libkernel32.so stubs/kernel32.c
export TMPDIR=$(mktemp -d)
trap 'rm -rf "$TMPDIR"' EXIT
export EVMEVAN_ROOT=$TMPDIR/root MONO_IOMAP=all LD_PRELOAD=$PWD/stubs/bin/libkernel32.so PATH=$PWD/stubs:$PATH
xvfb-run -a -s "-screen 0 800x600x24" dotnet test tests
