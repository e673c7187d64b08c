#!/usr/bin/env bash
# Builds every project, then runs all tests under Mono inside Xvfb (the window tests need a display).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Companion.slnx -c Release
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/bin/Release/net48/Tests.dll
