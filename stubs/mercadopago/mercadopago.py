#!/usr/bin/env python3
# Sustituto de Mercado Pago para pruebas locales: hace las veces de api.mercadopago.com
# (OAuth /oauth/token, terminales Point /terminals/v1/*, ordenes /v1/orders*) y de
# auth.mercadopago.com.mx/authorization (la pagina de autorizacion OAuth), mas el relay de
# webhooks (config_mp_relay.eventos_url): POST /relay/webhook guarda la notificacion firmada
# que mandaria Mercado Pago y GET /relay/eventos?desde=N la entrega a RelayMpBackground.
# Estado solo en memoria. Escucha solo en 127.0.0.1.
#
# Uso: python3 mercadopago.py PUERTO [--app CLIENT_ID:CLIENT_SECRET]... [--terminal ID]...
#                                    [--relay-token TOKEN] [--expira SEGUNDOS]
# POS: MercadoPago__ApiUrl=http://127.0.0.1:PUERTO
#      MercadoPago__AuthUrl=http://127.0.0.1:PUERTO/authorization
#      eventos_url del relay: http://127.0.0.1:PUERTO/relay/eventos
import argparse
import json
import secrets
import sys
import threading
import time
from decimal import Decimal, InvalidOperation
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

USUARIO = 1234567  # la cuenta de cobro (vendedor) de este sustituto
ABIERTOS = ("created", "at_terminal")


class Estado:
    def __init__(self, apps, terminales, relay_token, expira):
        self.lock = threading.Lock()
        self.apps = apps                      # client_id -> client_secret
        self.codigos = {}                     # code -> (client_id, redirect_uri, vence)
        self.accesos = {}                     # access_token -> vence
        self.refrescos = {}                   # refresh_token -> client_id
        self.terminales = {t: {"id": t, "pos_id": 1000 + i, "store_id": "5000001",
                               "external_pos_id": "CAJA%d" % (i + 1), "operating_mode": "STANDALONE"}
                           for i, t in enumerate(terminales)}
        self.ordenes = {}                     # id -> orden
        self.idem = {}                        # (metodo, ruta, llave) -> (codigo, cuerpo)
        self.relay_token = relay_token
        self.relay = []                       # eventos recibidos, id = posicion + 1
        self.expira = expira

    def emitir(self, client_id, con_refresh=True):
        tok = "APP_USR-%s-%d" % (secrets.token_hex(16), USUARIO)
        self.accesos[tok] = time.time() + self.expira
        r = {"access_token": tok, "token_type": "Bearer", "expires_in": self.expira,
             "scope": "offline_access read write", "user_id": USUARIO, "live_mode": False}
        if con_refresh:
            rt = "TG-%s-%d" % (secrets.token_hex(16), USUARIO)
            self.refrescos[rt] = client_id
            r["refresh_token"] = rt
        return r


class Manejador(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    E: Estado = None

    # ---------- utilidades ----------
    def responder(self, codigo, cuerpo=None, tipo="application/json", extra=None):
        datos = b"" if cuerpo is None else (cuerpo if isinstance(cuerpo, bytes) else
                                             json.dumps(cuerpo).encode() if tipo == "application/json"
                                             else cuerpo.encode())
        self.send_response(codigo)
        if datos:
            self.send_header("Content-Type", tipo + "; charset=utf-8")
        self.send_header("Content-Length", str(len(datos)))
        for k, v in (extra or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(datos)

    def error(self, codigo, error, mensaje):
        self.responder(codigo, {"error": error, "message": mensaje, "status": codigo})

    def leer(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            datos = b""
            while True:
                n = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if n == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return datos
                datos += self.rfile.read(n)
                self.rfile.readline()
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def json_cuerpo(self, crudo):
        try:
            return json.loads(crudo or b"{}")
        except ValueError:
            tipo = self.headers.get("Content-Type", "")
            if "x-www-form-urlencoded" in tipo:
                return {k: v[0] for k, v in parse_qs(crudo.decode()).items()}
            return None

    def autorizado(self):
        """Bearer emitido por nuestro /oauth/token y sin vencer."""
        h = self.headers.get("Authorization", "")
        tok = h[7:].strip() if h.lower().startswith("bearer ") else ""
        vence = self.E.accesos.get(tok)
        if vence is None or vence < time.time():
            self.error(401, "unauthorized", "invalid access token")
            return False
        return True

    # ---------- rutas ----------
    def do_GET(self):
        u = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        with self.E.lock:
            if u.path == "/authorization":
                return self.autorizacion(q)
            if u.path == "/relay/eventos":
                return self.relay_eventos(q)
            if not self.autorizado():
                return
            if u.path == "/terminals/v1/list":
                ts = list(self.E.terminales.values())
                return self.responder(200, {"data": {"terminals": ts},
                                            "paging": {"total": len(ts), "offset": 0, "limit": 50}})
            p = u.path.split("/")
            if len(p) == 4 and p[1] == "v1" and p[2] == "orders":
                o = self.E.ordenes.get(p[3])
                return self.responder(200, o) if o else self.error(404, "order_not_found", "order not found")
        self.error(404, "not_found", "resource not found")

    def do_POST(self):
        u = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        crudo = self.leer()
        with self.E.lock:
            if u.path == "/oauth/token":
                return self.token(self.json_cuerpo(crudo))
            if u.path == "/relay/webhook":
                return self.relay_webhook(q, self.json_cuerpo(crudo))
            if not self.autorizado():
                return
            p = u.path.split("/")
            if u.path == "/v1/orders":
                return self.idempotente(lambda: self.crear_orden(self.json_cuerpo(crudo)), requerida=True)
            if len(p) == 5 and p[1] == "v1" and p[2] == "orders":
                o = self.E.ordenes.get(p[3])
                if not o:
                    return self.error(404, "order_not_found", "order not found")
                if p[4] == "cancel":
                    return self.idempotente(lambda: self.cancelar(o))
                if p[4] == "events":
                    return self.evento(o, self.json_cuerpo(crudo))
        self.error(404, "not_found", "resource not found")

    def do_PATCH(self):
        u = urlparse(self.path)
        crudo = self.leer()
        with self.E.lock:
            if not self.autorizado():
                return
            if u.path == "/terminals/v1/setup":
                return self.idempotente(lambda: self.poner_modo(self.json_cuerpo(crudo)))
        self.error(404, "not_found", "resource not found")

    def idempotente(self, accion, requerida=False):
        """Con X-Idempotency-Key, repetir la llave devuelve la misma respuesta sin volver a aplicar."""
        llave = self.headers.get("X-Idempotency-Key")
        if not llave:
            if requerida:
                return self.error(400, "bad_request", "header X-Idempotency-Key is required")
            return self.responder(*accion())
        k = (self.command, urlparse(self.path).path, llave)
        if k not in self.E.idem:
            self.E.idem[k] = accion()
        self.responder(*self.E.idem[k])

    # ---------- OAuth ----------
    def autorizacion(self, q):
        # El vendedor ya tiene sesion y acepta: se regresa al navegador a redirect_uri con code y state.
        cid, redir = q.get("client_id", ""), q.get("redirect_uri", "")
        if cid not in self.E.apps or q.get("response_type") != "code" or not redir.startswith("http"):
            return self.responder(400, "<h2>Solicitud de autorizacion invalida</h2>", "text/html")
        code = "TG-%s-%d" % (secrets.token_hex(12), USUARIO)
        self.E.codigos[code] = (cid, redir, time.time() + 600)
        params = {"code": code}
        if "state" in q:
            params["state"] = q["state"]
        destino = redir + ("&" if "?" in redir else "?") + urlencode(params)
        self.responder(302, None, extra={"Location": destino})

    def token(self, b):
        if not isinstance(b, dict):
            return self.error(400, "invalid_request", "invalid body")
        cid = b.get("client_id")
        if cid not in self.E.apps or self.E.apps[cid] != b.get("client_secret"):
            return self.error(401, "invalid_client", "invalid client_id or client_secret")
        g = b.get("grant_type")
        if g == "authorization_code":
            c = self.E.codigos.pop(b.get("code") or "", None)
            if not c or c[0] != cid or c[2] < time.time():
                return self.error(400, "invalid_grant", "invalid authorization code")
            if c[1] != b.get("redirect_uri"):
                return self.error(400, "invalid_grant", "redirect_uri does not match")
            return self.responder(200, self.E.emitir(cid))
        if g == "refresh_token":
            rt = b.get("refresh_token") or ""
            if self.E.refrescos.get(rt) != cid:
                return self.error(400, "invalid_grant", "invalid refresh_token")
            del self.E.refrescos[rt]
            return self.responder(200, self.E.emitir(cid))
        if g == "client_credentials":
            return self.responder(200, self.E.emitir(cid, con_refresh=False))
        self.error(400, "unsupported_grant_type", "unsupported grant_type")

    # ---------- terminales ----------
    def poner_modo(self, b):
        ts = (b or {}).get("terminals") if isinstance(b, dict) else None
        if not ts:
            return 400, {"error": "bad_request", "message": "terminals is required", "status": 400}
        for t in ts:
            if t.get("id") not in self.E.terminales:
                return 404, {"error": "terminal_not_found", "message": "terminal %s not found" % t.get("id"), "status": 404}
            if t.get("operating_mode") not in ("PDV", "STANDALONE"):
                return 400, {"error": "bad_request", "message": "invalid operating_mode", "status": 400}
        for t in ts:
            self.E.terminales[t["id"]]["operating_mode"] = t["operating_mode"]
        return 200, {"terminals": [{"id": t["id"], "operating_mode": t["operating_mode"]} for t in ts]}

    # ---------- ordenes ----------
    def crear_orden(self, b):
        def mal(m):
            return 400, {"error": "bad_request", "message": m, "status": 400}
        if not isinstance(b, dict) or b.get("type") != "point":
            return mal("type must be point")
        try:
            monto = Decimal(b["transactions"]["payments"][0]["amount"])
        except (KeyError, IndexError, TypeError, InvalidOperation):
            return mal("transactions.payments[0].amount is required")
        if monto <= 0:
            return mal("amount must be positive")
        tid = ((b.get("config") or {}).get("point") or {}).get("terminal_id")
        t = self.E.terminales.get(tid)
        if not t:
            return 404, {"error": "terminal_not_found", "message": "terminal not found", "status": 404}
        if t["operating_mode"] != "PDV":
            return mal("terminal %s is not in PDV operating mode" % tid)
        if any(o["config"]["point"]["terminal_id"] == tid and o["status"] in ABIERTOS
               for o in self.E.ordenes.values()):
            return 409, {"error": "already_queued_order", "status": 409,
                         "message": "there is already a queued order for terminal %s" % tid}
        oid = "ORD" + secrets.token_hex(13).upper()
        o = {"id": oid, "type": "point", "processing_mode": "automatic",
             "external_reference": b.get("external_reference"), "total_amount": "%.2f" % monto,
             "created_date": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime()),
             "status": "at_terminal", "status_detail": "at_terminal",
             "transactions": {"payments": [{"id": "PAY" + secrets.token_hex(13).upper(),
                                            "amount": "%.2f" % monto, "status": "at_terminal"}]},
             "config": {"point": {"terminal_id": tid,
                                  "print_on_terminal": b["config"]["point"].get("print_on_terminal")}}}
        self.E.ordenes[oid] = o
        return 201, o

    def cancelar(self, o):
        permitido = o["status"] == "created" or (
            o["status"] == "at_terminal" and "at_terminal" in self.headers.get("x-allow-cancelable-status", ""))
        if not permitido:
            return 409, {"error": "cannot_cancel_order", "status": 409,
                         "message": "order in status %s cannot be canceled" % o["status"]}
        o["status"] = o["status_detail"] = "canceled"
        for p in o["transactions"]["payments"]:
            p["status"] = "canceled"
        return 200, o

    def evento(self, o, b):
        # Simulacion de lo que haria la terminal: solo una orden que espera en la terminal lo admite.
        est = (b or {}).get("status") if isinstance(b, dict) else None
        if est not in ("processed", "failed"):
            return self.error(400, "bad_request", "status must be processed or failed")
        if o["status"] != "at_terminal":
            return self.error(409, "invalid_status", "order in status %s does not accept events" % o["status"])
        o["status"] = est
        o["status_detail"] = b.get("status_detail") or ("accredited" if est == "processed" else est)
        for p in o["transactions"]["payments"]:
            p["status"] = est
            p["status_detail"] = o["status_detail"]
            if est == "processed":
                p["reference_id"] = str(secrets.randbelow(9 * 10 ** 10) + 10 ** 10)
                p["payment_method"] = {"id": b.get("brand"), "type": b.get("type"),
                                       "installments": b.get("installments")}
        self.responder(200, o)

    # ---------- relay ----------
    def relay_webhook(self, q, b):
        if self.E.relay_token is None:
            return self.error(404, "not_found", "relay disabled")
        b = b if isinstance(b, dict) else {}
        data = b.get("data") if isinstance(b.get("data"), dict) else {}
        data_id = q.get("data.id") or (str(data["id"]) if "id" in data else None)
        if not data_id:
            return self.error(400, "bad_request", "data.id is required")
        ev = {"id": len(self.E.relay) + 1, "data_id": data_id, "tipo": b.get("type") or q.get("type"),
              "x_signature": self.headers.get("x-signature"), "x_request_id": self.headers.get("x-request-id"),
              "recibido": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())}
        self.E.relay.append(ev)
        self.responder(200, {"id": ev["id"]})

    def relay_eventos(self, q):
        if self.E.relay_token is None:
            return self.error(404, "not_found", "relay disabled")
        if self.headers.get("Authorization", "") != "Bearer " + self.E.relay_token:
            return self.error(401, "unauthorized", "invalid pull token")
        try:
            desde = int(q.get("desde", "0"))
        except ValueError:
            return self.error(400, "bad_request", "desde must be a number")
        self.responder(200, {"ultimo": len(self.E.relay), "eventos": self.E.relay[max(desde, 0):]})


def main():
    ap = argparse.ArgumentParser(description="Sustituto de Mercado Pago (API, OAuth y relay)")
    ap.add_argument("puerto", type=int)
    ap.add_argument("--app", action="append", default=[], help="CLIENT_ID:CLIENT_SECRET de una aplicacion registrada")
    ap.add_argument("--terminal", action="append", default=[], help="id de una terminal Point de la cuenta")
    ap.add_argument("--relay-token", help="pull token del relay (sin el, las rutas /relay/* no existen)")
    ap.add_argument("--expira", type=int, default=21600, help="vigencia del access token en segundos")
    a = ap.parse_args()
    apps = dict(x.split(":", 1) for x in a.app)
    Manejador.E = Estado(apps, a.terminal or ["NEWLAND_N950__N950NCB000000001"], a.relay_token, a.expira)
    srv = ThreadingHTTPServer(("127.0.0.1", a.puerto), Manejador)
    print("Sustituto Mercado Pago en http://127.0.0.1:%d" % a.puerto, file=sys.stderr, flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
