#!/bin/sh
# Starts the program on this machine (not Windows): builds it, seeds the sample machine's
# registry, starts the stand-in servers (stubs/servers.py, two rendezvous stand-ins: private on
# 127.0.0.1 with key "samplekey", public on 127.0.0.2) and runs the program under Mono, with
# netsh/cscript stand-ins on PATH. Under Xvfb when there is no display.
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
OUT="$ROOT/bin/Debug/net48"
dotnet build "$ROOT/BraroTo.csproj" -nologo -v:q >/dev/null
export BRAROTO_MACHINE="$ROOT/stubs/machine" PATH="$ROOT/stubs/bin:$PATH"
mono "$OUT/Stubs.Windows.exe" seed
python3 "$ROOT/stubs/servers.py" & PIDS="$!"
RD="$ROOT/stubs/RustDesk/bin/Debug/net48/rustdesk.exe"
mono "$RD" --rendezvous 127.0.0.1 samplekey & PIDS="$PIDS $!"
mono "$RD" --rendezvous 127.0.0.2 & PIDS="$PIDS $!"
# Mono names every managed process after the runtime, so the program cannot find its client stand-ins by name to stop them; they are ended here.
trap 'kill $PIDS 2>/dev/null; pkill -f "TORRAVIO-Support/.*--server"' EXIT
EXE="${1:-$OUT/BraroTo.exe}"
# Mono reads <exe>.config: a configured copy under another name gets the same app config.
[ "$EXE.config" -ef "$OUT/BraroTo.exe.config" ] || cp "$OUT/BraroTo.exe.config" "$EXE.config"
if [ -z "$DISPLAY" ]; then xvfb-run -a -s "-screen 0 1280x900x24" mono "$EXE"; else mono "$EXE"; fi
