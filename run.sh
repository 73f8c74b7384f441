#!/usr/bin/env bash
# Builds the program and the stand-in setup server (stubs/SetupServer), starts the server in the
# background, runs the program against it and stops the server when the program exits.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build src
dotnet build stubs/SetupServer

dotnet stubs/SetupServer/bin/Debug/net10.0/SetupServer.dll &
server=$!
trap 'kill $server' EXIT
# Wait until the server listens.
for _ in $(seq 50); do (: </dev/tcp/127.0.0.1/5080) 2>/dev/null && break; sleep 0.2; done

STUB_API_BASE_URL=http://127.0.0.1:5080 mono src/bin/Debug/net48/SmartThrottleControllerSetup.exe
