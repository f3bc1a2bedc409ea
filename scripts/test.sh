#!/usr/bin/env bash
# Builds the library and runs every test on a clean checkout, starting and stopping
# the services that the tests need.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build src/LordaVel/LordaVel.csproj
rm -rf /tmp/lordavel
bash scripts/service.sh start
trap 'bash scripts/service.sh stop' EXIT
set +e
dotnet test tests/LordaVel.Tests/LordaVel.Tests.csproj 2>&1 | tee /tmp/lordavel-test.log
status=${PIPESTATUS[0]}
set -e
summary=$(grep -E "Failed: +[0-9]+, Passed: +[0-9]+" /tmp/lordavel-test.log | tail -1)
passed=$(sed -E 's/.*Passed: +([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: +([0-9]+).*/\1/' <<<"$summary")
echo "${passed:-0} passed, ${failed:-0} failed"
exit $status
