#!/usr/bin/env bash
# Installs what the tests need, starts the servers on 127.0.0.1 and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet test tests/EAGetMail.Tests/EAGetMail.Tests.csproj
