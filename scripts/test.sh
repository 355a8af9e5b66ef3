#!/usr/bin/env bash
# Builds everything, starts the loopback hosts the tests use, runs the tests and stops the hosts.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
bash scripts/hosts.sh start
trap 'bash scripts/hosts.sh stop' EXIT
dotnet build Enterprise.sln
dotnet test Enterprise.sln --no-build
