#!/usr/bin/env bash
# Starts the servers, builds Envialo with its tests and runs them under Mono.
set -e
cd "$(dirname "$0")"
bash servers.sh
dotnet build tests
MONO_IOMAP=all xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/bin/Debug/net48/Envialo.Tests.dll -parallel none -noshadow
