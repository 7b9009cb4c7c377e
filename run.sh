#!/usr/bin/env bash
# Builds one program for Windows and runs it under Wine, which stands in for Windows here.
#   ./run.sh test             the tests
#   ./run.sh start            the service
#   ./run.sh example URL...   the GACS example
# Exits with the program's exit code.
set -euo pipefail
cd "$(dirname "$0")"

case "${1:-}" in
  test) project=tests/UpdaterService.Tests/UpdaterService.Tests.csproj ;;
  start) project=src/UpdaterService/UpdaterService.csproj ;;
  example) project=examples/GacsExample/GacsExample.csproj ;;
  *) echo "usage: $0 test|start|example [args...]" >&2; exit 2 ;;
esac
shift

if ! command -v wine >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq wine64 gcc-mingw-w64-x86-64 >/dev/null
fi

rid=win-x64
[ "$(uname -m)" = aarch64 ] && rid=win-arm64
name=$(basename "$project" .csproj)
out=out/$name
dotnet publish "$project" -c Release -r "$rid" --self-contained -o "$out" -nologo -v quiet >&2
x86_64-w64-mingw32-gcc -shared -o "$out/FeatureFlagHelper.dll" stubs/FeatureFlagHelper.c -ladvapi32

export WINEPREFIX="$PWD/out/wineprefix" WINEDEBUG=-all
[ -d "$WINEPREFIX" ] || wine wineboot --init >&2
set +e
wine "$out/$name.exe" "$@"
code=$?
wineserver -w
exit $code
