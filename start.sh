#!/bin/sh
# Starts MeldeTec from the built layout in out/ ("./start.sh launcher" starts the launcher).
# Run it as ../shared/isolated.sh xvfb-run -a ./start.sh : FindDevice broadcasts its probe.
# VPRINTTOOLS_STATE  the state folder of the vPrintTools and BLEDevice stand-ins (default run/state)
# MONO_REGISTRY_PATH Mono's registry store, where the virtual devices live (default run/registry)
root=$(cd "$(dirname "$0")" && pwd)
export VPRINTTOOLS_STATE="${VPRINTTOOLS_STATE:-$root/run/state}"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$root/run/registry}"
export MONO_IOMAP=all
export LD_PRELOAD="$root/out/stubs/serialline.so"
mkdir -p "$VPRINTTOOLS_STATE" "$MONO_REGISTRY_PATH"
if [ "$1" = launcher ]; then
    # Mono's shell execute takes MeldeTec.exe from PATH (executable files only), then enters the
    # working directory "bin\" as written.
    chmod +x "$root/out/bin/MeldeTec.exe" && ln -sfn bin "$root/out/bin\\"
    cd "$root/out" && PATH="$root/out/bin:$PATH" exec mono Install.exe
fi
cd "$root/out/bin" && exec mono MeldeTec.exe
