#!/bin/sh
# Sustituto de una impresora térmica de red (ESC/POS crudo por TCP, "puerto 9100"), del tipo
# 'red' de la tabla impresoras (host:puerto). Escucha en 127.0.0.1:<puerto> y agrega al final
# de <archivo> los bytes de cada conexión, como la impresora los imprimiría.
# Uso: impresora.sh <puerto> <archivo>     (requiere socat de Debian)
[ $# -eq 2 ] || { echo "uso: $0 <puerto> <archivo>" >&2; exit 1; }
exec socat -u TCP-LISTEN:"$1",bind=127.0.0.1,fork,reuseaddr OPEN:"$2",creat,append
