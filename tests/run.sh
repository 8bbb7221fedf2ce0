#!/bin/bash
# Builds every project and runs the tests: starts the stand-ins, gives the run a copy of stubs/registry as Mono's
# LocalMachine registry, stubs/wifi.txt as the Wi-Fi adapter, stubs/wmi.txt as WMI and an empty cache folder.
set -e
cd "$(dirname "$0")/.."
bash stubs/start.sh
export MONO_IOMAP=all MONO_REGISTRY_PATH=$(mktemp -d) XDG_DATA_HOME=$(mktemp -d) NATIVEWIFI_FILE=$PWD/stubs/wifi.txt WMI_FILE=$PWD/stubs/wmi.txt
cp -r stubs/registry/. "$MONO_REGISTRY_PATH"
dotnet build example
dotnet test tests
