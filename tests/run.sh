#!/usr/bin/env bash
# Builds everything and runs the tests under Mono and Xvfb; ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build solveTra.sln -nologo -v q || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
cd tests/bin/Debug/net48
MONO_IOMAP=all USERPROFILE="$HOME" xvfb-run -a -s "-screen 0 1280x1024x24" \
  mono "$runner" Tests.dll -noshadow -parallel none -xml results.xml "$@"
code=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("results.xml").getroot().find("assembly")
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed")
PY
exit $code
