#!/usr/bin/env bash
# Builds and starts the desktop program under Mono, with what it needs from stubs/: the stand-in
# label printer server (started first unless one answers already), Xvfb and a tray when there is
# no display, and the powershell.exe stand-in on the PATH for the updater.
# Usage: ./run.sh [folder holding an installed build; default: the build output]
set -euo pipefail
cd "$(dirname "$0")"
root="$PWD"
app_dir="${1:-$root/src/Norlalor.LabelPrinterDesktop.Windows/bin/Debug/net48}"
shift || true
server_url="${LABEL_PRINTER_SERVER_URL:-http://127.0.0.1:5080}"

dotnet build src/Norlalor.LabelPrinterDesktop.Windows -v q -nologo
dotnet build stubs/LabelPrinterServer -v q -nologo
if ! curl -s -o /dev/null "$server_url/stub/received"; then
    dotnet run --no-build --project stubs/LabelPrinterServer -- --urls "$server_url" > /tmp/label-printer-server.log 2>&1 &
    until curl -s -o /dev/null "$server_url/stub/received"; do sleep 0.5; done
fi
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    Xvfb :99 -screen 0 1280x800x24 > /dev/null 2>&1 &
    sleep 1
    trayer --edge top --align right --widthtype request --height 32 --transparent false > /dev/null 2>&1 &
fi
export PATH="$root/stubs/PowerShell:$HOME/.dotnet/tools:$PATH"
cd "$app_dir"
exec mono "$app_dir/Norlalor.LabelPrinterDesktop.exe" "$@"
