#!/bin/bash
# Starts the SQL Server stand-in (if it isn't running) and the tool, as the host application does.
# Both run in the network namespace "copyproject", where this machine's name resolves to the
# loopback address, as the tool and SqlClient expect of a local SQL Server.
# ./start.sh --server only makes sure the stand-in runs. COPYPROJECT_NETNS and SQLEXPRESS_DATA
# name another namespace and data folder (the tests use their own).
set -e
cd "$(dirname "$0")"
NETNS=${COPYPROJECT_NETNS:-copyproject}
DATA=${SQLEXPRESS_DATA:-$PWD/data/sqlexpress}
if ! ip netns list | grep -q "^$NETNS\( \|$\)"; then
	ip netns add "$NETNS"
	ip netns exec "$NETNS" ip link set lo up
fi
if ! ip netns pids "$NETNS" | xargs -r ps -o args= -p | grep -q SqlExpress.exe; then
	mkdir -p data "$DATA"
	ip netns exec "$NETNS" nohup mono stubs/SqlExpress/bin/Debug/net48/SqlExpress.exe "$DATA" >"$DATA.log" 2>&1 &
	for i in $(seq 50); do grep -q listening "$DATA.log" 2>/dev/null && break; sleep 0.2; done
fi
[ "$1" = "--server" ] && exit 0

export MONO_IOMAP=all COMPUTERNAME=$(hostname)
RUN="ip netns exec $NETNS env MONO_IOMAP=all COMPUTERNAME=$COMPUTERNAME"
if [ -z "$DISPLAY" ]; then RUN="$RUN xvfb-run -a"; else RUN="$RUN DISPLAY=$DISPLAY"; fi
exec $RUN mono example/bin/Debug/net48/CopyProjectHost.exe
