#!/usr/bin/env bash
# Builds the component and runs it under Mono, with Xvfb for the X display that it needs:
#   ./build.sh test      builds everything and runs all the tests
#   ./build.sh example   runs the example on its sample files and shows the report it wrote
# What is missing of Mono, its Windows Forms and code page 1253 assemblies and Xvfb is
# installed first from Debian's packages.
set -euo pipefail
cd "$(dirname "$0")"

packages="mono-devel libmono-system-windows-forms4.0-cil libmono-i18n-west4.0-cil xvfb xauth"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi

case "${1:-}" in
test)
    dotnet build tests/iFlex.Tests.csproj
    nuget=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
    xvfb-run -a mono "$nuget/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/iFlex.Tests.dll
    ;;
example)
    dotnet build example/Example.csproj
    xvfb-run -a mono example/bin/Debug/net48/Example.exe
    # The report is in code page 1253; escape codes are shown as <ESC>.
    iconv -f CP1253 -t UTF-8 example/bin/Debug/net48/report.txt | sed 's/\x1b/<ESC>/g'
    ;;
*)
    echo "usage: $0 test|example" >&2
    exit 2
    ;;
esac
