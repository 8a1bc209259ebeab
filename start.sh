#!/bin/bash
# Builds the launcher and its stand-ins, lays out the sample update server in run/ if it is not
# there, and starts the launcher under Mono with EVMEVAN_ROOT=run/root.
set -e
cd "$(dirname "$0")"
dotnet build stubs/Publish.csproj -v q -nologo
gcc -shared -fPIC -o stubs/bin/libkernel32.so stubs/kernel32.c
if [ ! -f run/server/manifest.json ]; then
  mkdir -p run/game
  cp stubs/sample/*.bat run/game/
  head -c 6M /dev/urandom > run/game/pack.bin
  mono stubs/bin/Debug/net48/Publish.exe run/game 1 run/server
fi
echo "$PWD/run/server" > src/bin/Debug/net48/server.txt
export EVMEVAN_ROOT=$PWD/run/root MONO_IOMAP=all LD_PRELOAD=$PWD/stubs/bin/libkernel32.so PATH=$PWD/stubs:$PATH
exec mono src/bin/Debug/net48/Launcher.exe "$@"
