#!/usr/bin/env bash
# Builds everything (plug-in, installer, stand-ins, tests) and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BIMSolid.sln -nologo -v minimal
BIMSOLID_LICENSE_URL="${BIMSOLID_LICENSE_URL:-http://127.0.0.1:9/}" BIMSOLID_UPDATE_URL="${BIMSOLID_UPDATE_URL:-http://127.0.0.1:9/}" \
  xvfb-run -a -s "-screen 0 1280x1024x24" mono tests/bin/xunit.console.exe tests/bin/BIMSolid.Tests.dll -parallel none -noshadow "$@"
