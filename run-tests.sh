#!/bin/bash
# Installs what is missing, starts PostgreSQL, builds and runs the tests under Xvfb.
set -eo pipefail
cd "$(dirname "$0")"
missing=""
for package in mono-complete xvfb xauth postgresql; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
bash stubs/postgres/setup.sh
dotnet build Backend.slnx
export XDG_CONFIG_HOME=$(mktemp -d) MONO_IOMAP=all
runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
status=0
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow | tee "$XDG_CONFIG_HOME/test-output.txt" || status=$?
# The summary as "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$XDG_CONFIG_HOME/test-output.txt" |
    while read total errors failed skipped; do
        echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
    done
exit $status
