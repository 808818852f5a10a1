#!/usr/bin/env python3
# Sustituto del servidor de licencias de Marchante (Licencia:Endpoint del POS).
# Atiende los POST que manda LicenciaOnline (accion revalidar / demo / lic) y SIEMPRE
# rechaza: nunca responde activa:true, nunca da demoInicio ni emite licencias. Las
# comprobaciones propias del POS deciden el resto (demo local, .lic firmado, etc.).
#
# Uso: python3 licencia.py <puerto> [token]
#   Con token, las peticiones sin ese token (Bearer o campo "token") reciben 401.
# Escucha solo en 127.0.0.1. Cada peticion se anota en stderr.
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TOKEN = sys.argv[2] if len(sys.argv) > 2 else ""


def rechazo(mensaje, **extra):
    r = {"ok": False, "activa": False, "mensaje": mensaje}
    r.update(extra)
    return r


class Manejador(BaseHTTPRequestHandler):
    def responder(self, codigo, cuerpo):
        datos = json.dumps(cuerpo).encode("utf-8")
        self.send_response(codigo)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)

    def do_GET(self):
        self.responder(405, {"ok": False, "mensaje": "Use POST."})

    def leer_cuerpo(self):
        # HttpClient manda JsonContent sin Content-Length (Transfer-Encoding: chunked).
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            partes = []
            while True:
                largo = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if largo == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return b"".join(partes)
                partes.append(self.rfile.read(largo))
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_POST(self):
        try:
            pet = json.loads(self.leer_cuerpo() or b"null")
        except ValueError:
            pet = None
        if not isinstance(pet, dict):
            return self.responder(400, {"ok": False, "mensaje": "Petición no válida."})

        if TOKEN:
            bearer = (self.headers.get("Authorization") or "").removeprefix("Bearer ").strip()
            if TOKEN not in (bearer, pet.get("token") or ""):
                return self.responder(401, {"ok": False, "mensaje": "Token de integrador no válido."})

        accion = pet.get("accion")
        huella = (pet.get("huella") or "").strip()
        if accion == "revalidar":
            if not (pet.get("usuario") or "").strip() or not huella:
                return self.responder(400, rechazo("Faltan usuario o huella."))
            # No hay cuentas registradas en este sustituto: toda suscripcion se rechaza.
            return self.responder(200, rechazo(
                f"La cuenta «{pet['usuario']}» no tiene una suscripción activa.", cliente=None, tipo=None))
        if accion == "demo":
            if not huella:
                return self.responder(400, rechazo("Falta la huella del equipo."))
            # Sin registro de demo para el equipo: no se da fecha de inicio.
            return self.responder(200, rechazo("Este equipo no tiene una demo registrada en el servidor."))
        if accion == "lic":
            if not (pet.get("usuario") or "").strip() or not huella:
                return self.responder(400, rechazo("Faltan usuario o huella."))
            return self.responder(200, rechazo("Licencia no registrada en el servidor."))
        return self.responder(400, rechazo(f"Acción desconocida: {accion!r}."))

    def log_message(self, formato, *args):
        sys.stderr.write("licencia: " + (formato % args) + "\n")


if __name__ == "__main__":
    if len(sys.argv) < 2:
        sys.exit("Uso: licencia.py <puerto> [token]")
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Manejador).serve_forever()
