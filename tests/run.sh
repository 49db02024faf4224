#!/usr/bin/env bash
# Builds ValtaBex, the stand-ins under stubs/ and the tests, then runs the tests under Mono with the
# registry, the event log and the Windows drive in a new temporary folder.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests -nologo -v q
out=$PWD/tests/bin/Debug/net48
bash stubs/build.sh "$out"
tmp=$(mktemp -d)
mkdir -p "$tmp/drive/Windows/System32"
export MONO_IOMAP=all SystemDrive="$tmp/drive" SystemRoot="$tmp/drive/Windows" MONO_REGISTRY_PATH="$tmp/registry" \
    MONO_EVENTLOG_TYPE="local:$tmp/eventlog" LD_LIBRARY_PATH="$out" LD_PRELOAD="$out/libwtsapi32.so"
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    "$out/ValtaBex.Tests.dll" -noshadow
