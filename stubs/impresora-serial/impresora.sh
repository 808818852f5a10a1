#!/bin/sh
# Sustituto de la impresora de tickets serie (RS-232) del Agente Marchante (AgenteMarchante, Impresora.cs
# con --impresora-com=): un pseudo-terminal cuyo enlace simbólico ENLACE hace de puerto serie;
# todo lo que se escribe en él queda, byte a byte, al final de ARCHIVO.
# Uso: impresora.sh ENLACE ARCHIVO      (requiere socat)
set -e
ENLACE="$1"; ARCHIVO="$2"
: >> "$ARCHIVO"
socat -u PTY,link="$ENLACE",rawer OPEN:"$ARCHIVO",creat,append &
SOCAT=$!
trap 'kill $SOCAT 2>/dev/null' EXIT INT TERM
# Mantiene abierto el extremo del puerto para que socat no termine cuando el agente lo cierre.
while [ ! -e "$ENLACE" ]; do sleep 0.05; done
exec 3<>"$ENLACE"
wait $SOCAT
