#!/usr/bin/env bash
# The start command: builds FenroMex, starts the stand-in servers (stubs/Servers: backend, data
# server with its simulated mowers, NTRIP caster) on this machine's loopback, and runs the app under
# the phone stand-in (stubs/Host), which takes one command a line from stdin ("help" lists them).
set -eu
cd "$(dirname "$0")"
dotnet build stubs/Servers/Servers.csproj -nologo -v q -clp:"ErrorsOnly;NoSummary" >&2
dotnet build stubs/Host/Host.csproj -nologo -v q -clp:"ErrorsOnly;NoSummary" >&2
export FENROMEX_BACKEND_PORT=${FENROMEX_BACKEND_PORT:-5080}
export FENROMEX_BACKEND=http://127.0.0.1:$FENROMEX_BACKEND_PORT/
export FENROMEX_TEST_BACKEND=$FENROMEX_BACKEND
export FENROMEX_DATA_SERVER=127.0.0.1
export FENROMEX_DATA_SERVER_THUMBPRINT=$(cat stubs/Servers/data-server.thumbprint)
dotnet run --no-build --project stubs/Servers < /dev/null &
servers=$!
trap 'kill $servers 2>/dev/null' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/$FENROMEX_BACKEND_PORT) 2>/dev/null; do sleep 0.2; done
dotnet run --no-build --project stubs/Host
