#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, then runs the tests under Mono and Xvfb with a
# temporary HOME, so that the settings and workspaces the tests write never touch the real ones.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests/Program.Tests/Program.Tests.csproj -v q -nologo
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
env -u XDG_CONFIG_HOME HOME="$home" MONO_IOMAP=all xvfb-run -a mono "$runner" tests/Program.Tests/bin/Debug/net48/Program.Tests.dll -noshadow "$@"
