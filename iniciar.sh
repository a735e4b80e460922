#!/usr/bin/env bash
# Starts the local stand-ins (stubs/Servidores on http://127.0.0.1:5090) and the web app on
# http://127.0.0.1:5080 with its Development settings (SQLite database under
# 003_DescargaXMLWeb/src/datos-locales). Generates the master key and the admin password on the first
# run, keeps them in datos-locales/.entorno, and prints them.
set -euo pipefail
raiz="$(cd "$(dirname "$0")" && pwd)"
datos="$raiz/003_DescargaXMLWeb/src/datos-locales"
mkdir -p "$datos/correos" "$datos/respaldos" "$datos/servidores"

if [ ! -f "$datos/.entorno" ]; then
  {
    echo "DESCARGAXML_MASTER_KEY=$(head -c 32 /dev/urandom | base64)"
    echo "DESCARGAXML_ADMIN_PASSWORD=$(head -c 12 /dev/urandom | base64 | tr -dc 'A-Za-z0-9')Aa1!"
  } > "$datos/.entorno"
fi
set -a; . "$datos/.entorno"; set +a
export ASPNETCORE_ENVIRONMENT=Development

dotnet build "$raiz/DescargaXML.slnx" -nologo -v q
dotnet run --no-build --project "$raiz/stubs/Servidores" -- --Carpeta "$datos/servidores" > "$datos/servidores.log" 2>&1 &
servidores=$!
trap 'kill $servidores 2>/dev/null' EXIT

echo "Stand-ins: http://127.0.0.1:5090 (licencias/actualizaciones, /dalriren, SAT); log: $datos/servidores.log"
echo "Web: http://127.0.0.1:5080   usuario: admin   contraseña: $DESCARGAXML_ADMIN_PASSWORD"
cd "$raiz/003_DescargaXMLWeb/src"
dotnet run --no-build -- --urls http://127.0.0.1:5080
