#!/bin/sh
# Builds the program and its tests, starts the stand-in servers the tests talk to and runs the
# tests under Mono. Prints "N passed, N failed"; exits non-zero on any failure.
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$ROOT/tests/BraroTo.Tests.csproj" -nologo -v:q
OUT="$ROOT/tests/bin/Debug/net48"
export BRAROTO_MACHINE="$ROOT/stubs/machine" PATH="$ROOT/stubs/bin:$PATH"
mono "$OUT/Stubs.Windows.exe" seed
python3 "$ROOT/stubs/servers.py" >/dev/null & PIDS="$!"
RD="$ROOT/stubs/RustDesk/bin/Debug/net48/rustdesk.exe"
mono "$RD" --rendezvous 127.0.0.1 >/dev/null & PIDS="$PIDS $!"
mono "$RD" --rendezvous 127.0.0.2 >/dev/null & PIDS="$PIDS $!"
# Mono names every managed process after the runtime, so the program cannot find its client stand-ins by name to stop them; they are ended here.
trap 'kill $PIDS 2>/dev/null; pkill -f "TORRAVIO-Support/.*--server"' EXIT
sleep 2
RUNNER="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472" -name xunit.console.exe)"
set +e
mono "$RUNNER" "$OUT/BraroTo.Tests.dll" -noshadow -parallel none -xml "$OUT/results.xml"
RC=$?
python3 - "$OUT/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed")
PY
exit $RC
