#!/usr/bin/env bash
# Builds the extension and runs every test under Mono, behind a fresh trial in throwaway
# profile folders; ends with the plain line "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
export XDG_DATA_HOME="$(mktemp -d)" XDG_CONFIG_HOME="$(mktemp -d)"
SQLSERVER_STANDIN_RELOAD_SAMPLE=1
source stubs/environment.sh
log="$(mktemp)"
dotnet test tests/SqlDebugger.Poc.Extension.Tests.csproj 2>&1 | tee "$log"
code=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' "$log" | tail -1 | grep -oE '[0-9]+')
failed=$(grep -oE 'Failed: +[0-9]+' "$log" | tail -1 | grep -oE '[0-9]+')
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$code" -eq 0 ] && [ "${passed:-0}" -gt 0 ] && [ "${failed:-0}" -eq 0 ]
