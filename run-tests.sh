#!/bin/sh
# Builds everything and runs the tests. The tests open FindDevice, which broadcasts its probe, so
# they run in a private network namespace with only loopback up.
set -e
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build -nologo -v q Install/Install.csproj
dotnet build -nologo -v q tests/MeldeTec.Tests/MeldeTec.Tests.csproj
run=$(mktemp -d)
export VPRINTTOOLS_STATE="$run/state" MONO_REGISTRY_PATH="$run/registry" MONO_IOMAP=all
export LD_PRELOAD="$root/out/stubs/serialline.so"
mkdir -p "$VPRINTTOOLS_STATE" "$MONO_REGISTRY_PATH"
unshare -n sh -c 'ip link set lo up && exec xvfb-run -a dotnet test --no-build -nologo tests/MeldeTec.Tests/MeldeTec.Tests.csproj'
