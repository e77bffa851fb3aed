#!/bin/bash
# Installs what this machine lacks, builds the Win32 stand-in and both programs into bin/,
# and with "test" runs the tests. Run as root (apt-get and the machine-wide Mono map need it).
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xdotool >/dev/null || ! command -v gcc >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth xdotool gcc
fi
# The Win32 stand-in (stubs/win32.c), mapped for every Mono process as Windows' own DLLs are.
gcc -shared -fPIC -O2 -Wall -Wno-format-truncation -o /usr/local/lib/libwin32stub.so stubs/win32.c -lpthread
if ! grep -q libwin32stub /etc/mono/config; then
    # Mono maps a few kernel32.dll entries to itself; the stand-in's map must follow that block.
    sed -i '/<dllmap dll="i:kernel32.dll">/,/<\/dllmap>/ s|</dllmap>|&\n\t<dllmap dll="kernel32.dll" target="/usr/local/lib/libwin32stub.so"/>\n\t<dllmap dll="advapi32.dll" target="/usr/local/lib/libwin32stub.so"/>|' /etc/mono/config
fi
dotnet build projects/LorneLix/LorneLix.csproj -nologo -v q
if [ "$1" = test ]; then
    dotnet build tests/QuaveRia.Tests.csproj -nologo -v q
    # The tests start message boxes and click them with xdotool, so they run one at a time.
    xvfb-run -a mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/QuaveRia.Tests.dll -parallel none | tee tests/bin/summary.txt
    status=${PIPESTATUS[0]}
    sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' tests/bin/summary.txt |
        while read total errors failed skipped; do echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; done
    exit $status
fi
