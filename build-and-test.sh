#!/usr/bin/env bash
# Builds the program (WPF, compiled for Windows via EnableWindowsTargeting) and the tests, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/WerWirdMillionaer.csproj --nologo -v q
dotnet build stubs/GameServer/Run/StubGameServer.Run.csproj --nologo -v q
# The stand-in updater goes beside the program, where UpdateCheckService starts it from.
dotnet build stubs/Updater/WerWirdMillionaer.Updater.csproj --nologo -v q -o src/bin/Debug/net10.0-windows
dotnet test tests/WerWirdMillionaer.Tests.csproj --nologo -v q 2>&1 | tee /tmp/wwm-test.log
grep -E "^(Passed|Failed)!" /tmp/wwm-test.log | sed -E 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/'
