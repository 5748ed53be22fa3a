#!/usr/bin/env bash
# Builds everything and runs all the tests with dotnet test under Mono and Xvfb.
set -eu
cd "$(dirname "$0")"
export MONO_IOMAP=all

xvfb-run -a dotnet test tests/ForestPadUtilities.Tests
