#!/usr/bin/env bash
# Builds everything and runs all the tests. The bridge is net48 and runs under Mono; its window
# test needs a display, so the xunit console runner runs under xvfb-run.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/BrasaZo.IbkrBridge.Tests/BrasaZo.IbkrBridge.Tests.csproj -c Release --nologo -v quiet
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"

xvfb-run -a mono "$runner" tests/BrasaZo.IbkrBridge.Tests/bin/Release/net48/BrasaZo.IbkrBridge.Tests.dll -parallel none \
  | tee /dev/stderr \
  | sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' \
  | while read -r total errors failed skipped; do
      echo "bridge: $((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
    done
