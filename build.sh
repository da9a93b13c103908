#!/bin/bash
# Builds everything and runs the tests, with the SQL Server stand-in running (start.sh).
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o stubs/winapi/libwinapi.so stubs/winapi/winapi.c
dotnet build CopyProject.slnx -nologo -v q
export COPYPROJECT_NETNS=copyproject-tests SQLEXPRESS_DATA=$PWD/data/tests-sqlexpress
./start.sh --server
PACKAGES=$(dotnet nuget locals global-packages -l | sed "s/^global-packages: //")
RUNNER=${PACKAGES%/}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
RUN="ip netns exec $COPYPROJECT_NETNS env MONO_IOMAP=all COMPUTERNAME=$(hostname)"
[ -z "$DISPLAY" ] && RUN="$RUN xvfb-run -a"
$RUN mono "$RUNNER" tests/bin/Debug/net48/CopyProject_CS.Tests.dll -parallel none -noshadow -noappdomain "$@"
