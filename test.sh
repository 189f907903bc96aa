#!/usr/bin/env bash
# Builds everything and runs all the tests. The viewer is built for Windows and its non-WPF
# classes are tested here with dotnet test. The bridge is net48 and runs under Mono; its window
# test needs a display, so the xunit console runner runs under xvfb-run. -noshadow keeps the
# bridge exe that the tests start beside the DLLs it loads.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/BrasaZo.IbkrBridge.Tests/BrasaZo.IbkrBridge.Tests.csproj -c Release --nologo -v quiet
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"

# The runner's output is passed on whole, with its summary also as an 'N passed, N failed' line.
xvfb-run -a mono "$runner" tests/BrasaZo.IbkrBridge.Tests/bin/Release/net48/BrasaZo.IbkrBridge.Tests.dll -parallel none -noshadow \
  | awk '{ print }
      match($0, /Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+/) {
        split(substr($0, RSTART, RLENGTH), n, /[^0-9]+/)
        printf "bridge: %d passed, %d failed, %d skipped\n", n[2] - n[4] - n[5], n[3] + n[4], n[5]
      }'

# The viewer, built as a WPF app, then its tests, which run on the .NET runtime alone; they draw
# through the renderer stand-in, built here with gcc.
dotnet build BrasaZo/BrasaZo.csproj -c Release --nologo -v quiet
gcc -shared -fPIC -O2 -o stubs/renderer/BrasaZoRenderer.dll stubs/renderer/BrasaZoRenderer.c
dotnet test tests/BrasaZo.Tests/BrasaZo.Tests.csproj -c Release --nologo -v quiet \
  | awk '{ print }
      match($0, /Failed: +[0-9]+, Passed: +[0-9]+, Skipped: +[0-9]+/) {
        split(substr($0, RSTART, RLENGTH), n, /[^0-9]+/)
        printf "viewer: %d passed, %d failed, %d skipped\n", n[3], n[2], n[4]
      }'
