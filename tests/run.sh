#!/usr/bin/env bash
# Installs what the tests need, starts the servers on 127.0.0.1 (tests/servers.sh) and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
source tests/servers.sh
trap stop_servers EXIT
dotnet test tests/EAGetMail.Tests/EAGetMail.Tests.csproj
