#!/bin/bash
# Builds every part and runs all tests: starts PostgreSQL and the SQL Server stand-in
# (stubs/start-sql.sh) and an Xvfb display for the administration window.
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
bash stubs/start-sql.sh || exit 1
dotnet build TagsToSql.slnx -nologo -v q || exit 1
dotnet build tests/TagsToSql.Tests.csproj -nologo -v q || exit 1
if [ -z "${DISPLAY:-}" ]; then
  pgrep -f "Xvfb :87" >/dev/null || (Xvfb :87 -screen 0 1024x768x24 >/dev/null 2>&1 &)
  export DISPLAY=:87
  sleep 1
fi
mono tests/bin/Debug/net48/xunit.console.exe tests/bin/Debug/net48/TagsToSql.Tests.dll -noappdomain -parallel none -xml tests/bin/results.xml
rc=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse('tests/bin/results.xml').getroot().find('assembly')
print('%s passed, %s failed, %s skipped' % (a.get('passed'), int(a.get('failed')) + int(a.get('errors')), a.get('skipped')))
PY
exit $rc
