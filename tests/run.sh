#!/usr/bin/env bash
# Installs what the tests need, starts the servers on 127.0.0.1 (tests/servers.sh) and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
# the servers stop when this script ends
source tests/servers.sh
dotnet test tests/EAGetMail.Tests/EAGetMail.Tests.csproj
