#!/usr/bin/env bash
# Builds the shell, the stand-ins and the tests, and runs the tests with xunit's console runner
# under mono and Xvfb, with the shell's data folder and the registry in a fresh temp folder.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/PressF8.Tests -nologo -v q
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
HOME="$tmp" XDG_DATA_HOME="$tmp/data" xvfb-run -a mono "$runner" tests/PressF8.Tests/bin/Debug/net48/PressF8.Tests.dll "$@"
