#!/usr/bin/env bash
# Builds and runs the tests: starts the setup-service stand-in (stubs/setup-service.py) on loopback,
# points the program at an unreachable primary and then the stand-in, and keeps the user folders
# (profile, roaming and local application data) in a temp folder, never the real profile.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
home=$(mktemp -d)
python3 stubs/setup-service.py "$port" 2> "$home/stub.log" &
stub=$!
trap 'kill $stub; rm -rf "$home"' EXIT
for i in $(seq 50); do (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null && break; sleep 0.2; done
DOTNET_CLI_HOME="$HOME" HOME="$home" XDG_CONFIG_HOME="$home/config" XDG_DATA_HOME="$home/data" QUASAVEL_SETUP_BASES="http://127.0.0.1:9 http://127.0.0.1:$port" dotnet test tests --no-build
