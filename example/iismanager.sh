#!/bin/sh
# Starts the IIS Manager stand-in with the Valnovan provider, on a scratch copy of
# example/applicationHost.config (run/iis), under Xvfb.
# Usage: example/iismanager.sh [SITE [APPLICATION-PATH]]
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
mkdir -p "$root/run/iis"
[ -f "$root/run/iis/applicationHost.config" ] || cp "$root/example/applicationHost.config" "$root/run/iis/"
export VALNOVAN_APPLICATIONHOST_CONFIG="$root/run/iis/applicationHost.config"
export MONO_PATH="$root/src/bin/Debug/net48"
exec xvfb-run -a mono "$root/stubs/IisManager/bin/Debug/net48/IisManager.exe" \
    Valnovan "Valnovan.ValnovanConfigProvider, Valnovan, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null" "$@"
