#!/bin/bash
# Starts TalbeRa here: builds it (incrementally), then runs `mono TalbeRa.exe` with the given
# arguments among the stand-ins of stubs/ (X display and tray, browser, sound, status engine).
root="$(cd "$(dirname "$0")" && pwd)"
exe="$root/bin/Debug/net48/TalbeRa.exe"
dotnet build "$root/TalbeRa.csproj" -v q -nologo >/dev/null || exit 1
exec "$root/stubs/with-stand-ins.sh" mono "$exe" "$@"
