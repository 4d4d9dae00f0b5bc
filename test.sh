#!/usr/bin/env bash
# Builds every project of the solution and runs every test suite; exits non-zero when a build or a test fails.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build Search.sln
dotnet test tests/LuceneNet.Tests/LuceneNet.Tests.csproj --no-build
