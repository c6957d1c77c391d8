#!/usr/bin/env bash
# Builds everything (plug-in, installer, stand-ins, tests) and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BIMSolid.sln -nologo -v minimal
xvfb-run -a -s "-screen 0 1280x1024x24" mono tests/bin/xunit.console.exe tests/bin/BIMSolid.Tests.dll -parallel none -noshadow "$@"
