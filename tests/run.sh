#!/usr/bin/env bash
# Builds the program, the Windows host's stand-in (stubs/) and the tests, then runs the tests under
# Mono on a private Xvfb display with a throwaway HOME (Mono keeps HKCU under $HOME/.mono) and prints
# one "N passed, N failed" line. Exits non-zero when anything fails.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
dotnet build DeskZone.csproj -c Release -nologo -v q
dotnet build tests/DeskZone.Tests.csproj -c Release -nologo -v q
out=$root/tests/bin/Release/net48
make -s -C stubs OUT="$root/bin/Release/net48"
make -s -C stubs OUT="$out"
pkgs=$(dotnet nuget locals global-packages -l | sed "s/^global-packages: //")
runner=$(ls "$pkgs"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/home/Desktop" "$work/tmp"
# Our own Xvfb on a free, high display number (low ones such as :0 may be claimed elsewhere).
for try in $(seq 20); do
  n=$((200 + RANDOM % 20000))
  [ -e "/tmp/.X$n-lock" ] && continue
  Xvfb ":$n" -screen 0 1280x800x24 -nolisten tcp 2>/dev/null &
  xvfb=$!
  for i in $(seq 50); do [ -S "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
  kill -0 $xvfb 2>/dev/null && [ -S "/tmp/.X11-unix/X$n" ] && break
done
trap 'kill $xvfb 2>/dev/null; rm -rf "$work"' EXIT
set +e
DISPLAY=:$n HOME="$work/home" TMPDIR="$work/tmp" MONO_REGISTRY_PATH="$work/home/.mono/registry" MONO_IOMAP=all \
  LD_LIBRARY_PATH="$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$root/stubs:$PATH" \
  mono "$runner" "$out/DeskZone.Tests.dll" -noappdomain -xml "$work/result.xml" "$@"
rc=$?
set -e
python3 - "$work/result.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().find("assembly")
    t, f, s = int(a.get("total")), int(a.get("failed")) + int(a.get("errors", "0")), int(a.get("skipped"))
except Exception:
    t, f, s = 0, 1, 0
print("%d passed, %d failed, %d skipped" % (t - f - s, f, s))
PY
exit $rc
