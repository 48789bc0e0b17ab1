#!/usr/bin/env bash
# Builds every project of the solution and runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build CalbeTor.slnx -nologo -v q
# The runner runs from the tests' own folder without an extra application domain: Mono can hang
# unloading a domain whose timer thread is busy.
cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/* bin/CalbeTor.Tests/
set +e
mono bin/CalbeTor.Tests/xunit.console.exe bin/CalbeTor.Tests/CalbeTor.Tests.dll -noappdomain -parallel none "$@" | tee bin/test-output.txt
rc=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' bin/test-output.txt |
  awk '{ printf "%d passed, %d failed, %d skipped\n", $1-$2-$3-$4, $2+$3, $4 }'
exit $rc
