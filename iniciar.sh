#!/usr/bin/env bash
# Prepara este equipo como el Windows del Monitor y lo inicia con mono, pasándole los argumentos dados.
# Con --pruebas, en lugar de iniciarlo, ejecuta las pruebas de tests/.
set -eu
cd "$(dirname "$0")"

# Paquetes de Debian que faltan: Mono, el escritorio virtual Xvfb y jwm, un gestor de ventanas con bandeja
faltan=$(for p in mono-devel xvfb jwm; do dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || echo "$p"; done)
if [ -n "$faltan" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $faltan
fi

dotnet build -c Release

# Sustitutos de los reproductores, en las rutas que Mono da a C:\EXITOSA y C:\karibeña
# (una sola vez: reemplazarlos con los reproductores en ejecución haría que el Monitor no los reconociera)
mkdir -p /EXITOSA /karibeña
if [ ! -e /karibeña/reproductork.exe ]; then
    gcc -O2 -o /EXITOSA/reproductorex.exe stubs/reproductor.c
    cp /EXITOSA/reproductorex.exe /karibeña/reproductork.exe
fi

# La clave Run que el registro de Windows siempre tiene
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run

if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    Xvfb "$DISPLAY" -screen 0 1024x768x24 >/dev/null 2>&1 &
    sleep 2
    jwm >/dev/null 2>&1 &
    sleep 1
fi

if [ "${1:-}" = "--pruebas" ]; then
    exec dotnet test tests -c Release --blame-hang-timeout 2m
fi
exec mono bin/Release/net48/Monitor_Sistema_Tandas.exe "$@"
