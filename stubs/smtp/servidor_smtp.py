#!/usr/bin/python3
# Sustituto del servidor de correo SMTP al que el POS manda sus correos (config_smtp:
# prueba, corte de caja al cerrar turno, reporte de soporte, aviso de licencia).
# Usa aiosmtpd de Debian (python3-aiosmtpd); correr con /usr/bin/python3.
#   --starttls PUERTO  SMTP con STARTTLS obligatorio y AUTH LOGIN/PLAIN (camino de SmtpClient)
#   --tls PUERTO       SMTPS con TLS implícito (camino propio de CorreoService, solo si puerto=465)
#   --certs DIR        carpeta del certificado; si no hay, lo crea con openssl: ca.pem (CA a
#                      confiar, p. ej. SSL_CERT_FILE=DIR/ca.pem) y servidor.pem/servidor.key
#                      para localhost y 127.0.0.1
#   --buzon DIR        cada mensaje aceptado queda en DIR como <modo>-NNN.eml (tal cual llegó) y
#                      <modo>-NNN.json (modo starttls/implicito, usuario de AUTH, remitente y destinatarios del sobre, asunto y cuerpo decodificados)
#   --usuario U --clave C   credenciales que acepta AUTH (sin AUTH no se acepta MAIL)
# Escucha solo en 127.0.0.1. Cuando los puertos pedidos ya aceptan conexiones escribe <buzon>/listo.
import argparse, email, email.policy, json, logging, os, signal, ssl, subprocess, threading, warnings
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import SMTP, AuthResult, LoginPassword

HOST = "127.0.0.1"
warnings.simplefilter("ignore")
logging.getLogger("mail.log").setLevel(logging.ERROR)


def crear_certificado(d):
    os.makedirs(d, exist_ok=True)
    ca, srv, key = (os.path.join(d, n) for n in ("ca.pem", "servidor.pem", "servidor.key"))
    if os.path.exists(ca) and os.path.exists(srv) and os.path.exists(key):
        return srv, key
    def ossl(*a):
        subprocess.run(["openssl", *a], check=True, capture_output=True)
    cakey, csr, ext = (os.path.join(d, n) for n in ("ca.key", "servidor.csr", "servidor.ext"))
    ossl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=Sustituto SMTP CA",
         "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign",
         "-keyout", cakey, "-out", ca + ".tmp")
    with open(ext, "w") as f:
        f.write("basicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\n"
                "extendedKeyUsage=serverAuth\nsubjectAltName=DNS:localhost,IP:127.0.0.1\n")
    ossl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=localhost", "-keyout", key, "-out", csr)
    ossl("x509", "-req", "-in", csr, "-CA", ca + ".tmp", "-CAkey", cakey, "-CAcreateserial",
         "-days", "2", "-extfile", ext, "-out", srv)
    os.replace(ca + ".tmp", ca)  # ca.pem aparece al final: quien lo espera ya tiene todo
    return srv, key


class SmtpSinMayusculas(SMTP):
    # Los nombres de mecanismo SASL no distinguen mayúsculas (RFC 4954); SmtpClient de .NET manda
    # "AUTH login <usuario>", que aiosmtpd 1.4 no reconoce (aio-libs/aiosmtpd#542).
    async def smtp_AUTH(self, arg):
        if arg:
            mec, _, resto = arg.partition(" ")
            arg = (mec.upper() + " " + resto).strip()
        return await super().smtp_AUTH(arg)


class Servidor(Controller):
    def factory(self):
        return SmtpSinMayusculas(self.handler, **self.SMTP_kwargs)


class Buzon:
    def __init__(self, d, modo):
        self.d, self.modo = d, modo

    async def handle_DATA(self, server, session, envelope):
        crudo = envelope.original_content or envelope.content
        msg = email.message_from_bytes(crudo, policy=email.policy.default)
        cuerpo = msg.get_body(preferencelist=("html", "plain"))
        datos = {
            "modo": self.modo,
            "usuario": (session.auth_data.login.decode() if isinstance(session.auth_data, LoginPassword) else None),
            "de": envelope.mail_from,
            "para": list(envelope.rcpt_tos),
            "asunto": str(msg.get("Subject", "")),
            "cuerpo": cuerpo.get_content() if cuerpo is not None else "",
        }
        with Buzon.candado:
            Buzon.n += 1
            base = os.path.join(self.d, "%s-%03d" % (self.modo, Buzon.n))
        with open(base + ".eml", "wb") as f:
            f.write(crudo)
        with open(base + ".tmp", "w", encoding="utf-8") as f:
            json.dump(datos, f, ensure_ascii=False, indent=1)
        os.replace(base + ".tmp", base + ".json")
        return "250 OK mensaje guardado"

Buzon.n, Buzon.candado = 0, threading.Lock()


def main():
    a = argparse.ArgumentParser()
    a.add_argument("--starttls", type=int)
    a.add_argument("--tls", type=int)
    a.add_argument("--certs", required=True)
    a.add_argument("--buzon", required=True)
    a.add_argument("--usuario", default="pos@prueba.local")
    a.add_argument("--clave", default="secreta")
    o = a.parse_args()
    os.makedirs(o.buzon, exist_ok=True)
    srv, key = crear_certificado(o.certs)
    ctx = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    ctx.load_cert_chain(srv, key)

    def autenticar(server, session, envelope, mecanismo, datos):
        ok = (isinstance(datos, LoginPassword) and datos.login.decode() == o.usuario
              and datos.password.decode() == o.clave)
        # handled=False: aiosmtpd contesta él mismo 535 a una clave mala.
        return AuthResult(success=ok, handled=ok, auth_data=datos if ok else None)

    ctrls = []
    if o.starttls:
        ctrls.append(Servidor(Buzon(o.buzon, "starttls"), hostname=HOST, port=o.starttls,
                                tls_context=ctx, require_starttls=True, auth_required=True,
                                authenticator=autenticar))
    if o.tls:
        # Con TLS implícito toda la conexión ya va cifrada; aiosmtpd solo cuenta STARTTLS como
        # cifrado, por eso aquí AUTH no exige STARTTLS.
        ctrls.append(Servidor(Buzon(o.buzon, "implicito"), hostname=HOST, port=o.tls,
                                ssl_context=ctx, auth_required=True, auth_require_tls=False,
                                authenticator=autenticar))
    for c in ctrls:
        c.start()
    open(os.path.join(o.buzon, "listo"), "w").close()
    fin = threading.Event()
    signal.signal(signal.SIGTERM, lambda *_: fin.set())
    signal.signal(signal.SIGINT, lambda *_: fin.set())
    fin.wait()
    for c in ctrls:
        c.stop()


if __name__ == "__main__":
    main()
