#!/usr/bin/env python3
# Sustituto del servidor de actualizaciones de Marchante (Actualizador:ManifestUrl del POS).
# Sirve por HTTP los archivos de una carpeta: el manifiesto latest.json
# ({"version","url","sha256","notas"}) y los paquetes .mup que nombra su "url".
# No firma ni arma paquetes: entrega tal cual lo que haya en la carpeta.
#
# Uso: python3 actualizaciones.py <puerto> <carpeta>
#   ManifestUrl = http://127.0.0.1:<puerto>/latest.json
# Escucha solo en 127.0.0.1. Cada peticion se anota en stderr.
import functools
import sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Manejador(SimpleHTTPRequestHandler):
    # Los .mup van como binario (el POS trata text/html como pagina de confirmacion).
    extensions_map = {**SimpleHTTPRequestHandler.extensions_map,
                      ".mup": "application/octet-stream", ".json": "application/json"}

    def list_directory(self, path):
        self.send_error(404, "Sin listado de carpeta")
        return None

    def log_message(self, formato, *args):
        sys.stderr.write("actualizaciones: " + (formato % args) + "\n")


if __name__ == "__main__":
    if len(sys.argv) < 3:
        sys.exit("Uso: actualizaciones.py <puerto> <carpeta>")
    manejador = functools.partial(Manejador, directory=sys.argv[2])
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), manejador).serve_forever()
