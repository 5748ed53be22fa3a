#!/usr/bin/env bash
# Builds everything and runs all the tests with dotnet test under Mono and Xvfb, with the sync
# service's stand-in (stubs/ForestPadService) on 127.0.0.1, stopped again however the tests end.
set -eu
cd "$(dirname "$0")"
export MONO_IOMAP=all

dotnet build examples/Outline
dotnet build stubs/ForestPadService
export FORESTPAD_SERVICE_DATA="$(mktemp -d)"
log="$FORESTPAD_SERVICE_DATA.log"
dotnet stubs/ForestPadService/bin/Debug/net10.0/ForestPadService.dll --urls http://127.0.0.1:0 \
	--DataDirectory="$FORESTPAD_SERVICE_DATA" --Accounts:tester=secret >"$log" 2>&1 &
stub=$!
trap 'set +e; kill $stub; wait $stub; rm -rf "$FORESTPAD_SERVICE_DATA" "$log"' EXIT
for i in $(seq 100); do
	grep -q 'Now listening on' "$log" && break
	kill -0 $stub
	sleep 0.2
done
export FORESTPAD_SERVICE_URL="$(grep -o 'http://127.0.0.1:[0-9]*' "$log" | head -n 1)/ForestPadService.asmx"

xvfb-run -a dotnet test tests/ForestPadUtilities.Tests
