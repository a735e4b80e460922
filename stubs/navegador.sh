#!/usr/bin/env bash
# Stand-in: the Chromium that Playwright downloads for itself (it cannot download it on this machine).
# Lays out a PLAYWRIGHT_BROWSERS_PATH folder whose Chromium entries point at Debian's `chromium`
# package, with the revisions that the Microsoft.Playwright package in use expects.
#
# usage: stubs/navegador.sh [folder]      (default: $HOME/.cache/ms-playwright)
# then point the web app at it: PortalSat__CarpetaNavegador=<folder> (Program.cs sets
# PLAYWRIGHT_BROWSERS_PATH from that setting), or export PLAYWRIGHT_BROWSERS_PATH=<folder> elsewhere.
set -euo pipefail

carpeta="$(realpath -m "${1:-$HOME/.cache/ms-playwright}")"

if [ ! -x /usr/lib/chromium/chromium ]; then
    DEBIAN_FRONTEND=noninteractive apt-get install -y chromium
fi

# browsers.json of the Microsoft.Playwright version the projects reference.
version="$(sed -n 's/.*Include="Microsoft.Playwright" Version="\([^"]*\)".*/\1/p' \
    "$(dirname "$0")/../009_DescargaXMLPortalSat/src/DescargaXML.PortalSat.csproj")"
paquetes="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
navegadores="$paquetes/microsoft.playwright/$version/.playwright/package/browsers.json"
if [ ! -f "$navegadores" ]; then
    echo "No está $navegadores: corre antes 'dotnet restore' del proyecto 009." >&2
    exit 1
fi
revision() {
    python3 -c 'import json,sys; print(next(b["revision"] for b in json.load(open(sys.argv[1]))["browsers"] if b["name"] == sys.argv[2]))' \
        "$navegadores" "$1"
}

# The paths Playwright looks for on linux-x64: chromium (headed) and chromium-headless-shell (headless).
enlazar() {
    local dir="$1" ejecutable="$2"
    mkdir -p "$carpeta/$dir/$(dirname "$ejecutable")"
    ln -sfn /usr/lib/chromium/chromium "$carpeta/$dir/$ejecutable"
    touch "$carpeta/$dir/INSTALLATION_COMPLETE"
}
enlazar "chromium-$(revision chromium)" chrome-linux64/chrome
enlazar "chromium_headless_shell-$(revision chromium-headless-shell)" chrome-headless-shell-linux64/chrome-headless-shell

echo "$carpeta"
