#!/usr/bin/env bash
# Builds every project of the solution and runs every test suite; exits non-zero when a build or a test fails.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build Search.sln
dotnet test tests/LuceneNet.Tests/LuceneNet.Tests.csproj --no-build

# The install wizard (.NET Framework 4.8, Windows Forms) runs under Mono on a virtual display.
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
MONO_IOMAP=all xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/InstallWizard.Tests/bin/Debug/net48/InstallWizard.Tests.dll
