#!/usr/bin/env bash
# Builds the service, the stand-ins and the tests (dotnet SDK, net48), then runs the tests under
# Mono with the xunit console runner. Exits non-zero when the build or any test fails.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/IntegrateEmisWebService.Tests.csproj -c Release

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mkdir -p TestResults
status=0
mono "$runner" tests/bin/Release/net48/IntegrateEmisWebService.Tests.dll -parallel none -xml TestResults/results.xml || status=$?

python3 - <<'PY'
import xml.etree.ElementTree as ET
assembly = ET.parse("TestResults/results.xml").getroot().find("assembly")
print(f"{assembly.get('passed')} passed, {assembly.get('failed')} failed, {assembly.get('skipped')} skipped")
PY
exit $status
