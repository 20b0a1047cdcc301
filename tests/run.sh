#!/usr/bin/env bash
# Builds the whole solution, then runs every test project under Mono with xunit's console runner
# and prints the totals as "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
# The tester window's tests (SipTesterForm.Tests) need an X display: without one, run under Xvfb.
[ -z "${DISPLAY:-}" ] && command -v xvfb-run >/dev/null && exec xvfb-run -a bash "$0" "$@"
dotnet build SeldaLix.sln -nologo -v q -clp:ErrorsOnly || { echo "0 passed, 1 failed"; exit 1; }
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -1)
dlls=$(ls tests/*/bin/Debug/net48/*.Tests.dll)
out=$(mktemp)
rc=0
crashed=0
# One runner process per test assembly: the native state one leaves behind (GDI+, threads) can't reach the next.
for dll in $dlls; do
	one=$(mktemp)
	timeout 1200 mono "$runner" "$dll" -noshadow -parallel none 2>&1 | tee "$one"
	[ "${PIPESTATUS[0]}" -eq 0 ] || rc=1
	grep -qE "Total: +[0-9]+" "$one" || crashed=$((crashed + 1))
	cat "$one" >> "$out"
	rm -f "$one"
done
read -r total failed errors skipped < <(grep -oE "Total: +[0-9]+, Errors: +[0-9]+, Failed: +[0-9]+, Skipped: +[0-9]+" "$out" |
	awk -F'[:,] *' '{t+=$2; e+=$4; f+=$6; s+=$8} END {print t+0, f+0, e+0, s+0}')
errors=$((errors + crashed))
rm -f "$out"
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]
