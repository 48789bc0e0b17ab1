#!/usr/bin/env bash
# Builds every project of the solution and runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build CalbeTor.slnx -nologo -v q
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
set +e
mono "$runner" bin/CalbeTor.Tests/CalbeTor.Tests.dll -parallel none "$@" | tee bin/test-output.txt
rc=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' bin/test-output.txt |
  awk '{ printf "%d passed, %d failed, %d skipped\n", $1-$2-$3-$4, $2+$3, $4 }'
exit $rc
