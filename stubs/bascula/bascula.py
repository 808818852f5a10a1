#!/usr/bin/env python3
# Sustituto de la báscula serie (RS-232) que leen el Agente Marchante (AgenteMarchante, Bascula.cs:
# manda "P" y espera una línea "ST,GS,+001.250kg") y el BasculaService del POS (solo escucha).
# Abre un pseudo-terminal y deja un enlace simbólico en la ruta dada, que sirve como puerto serie.
# El peso sale del archivo --peso, leído en cada trama: "1.25" o "-0.3", y opcionalmente "US"
# (inestable) o "ST" (estable, por defecto), p. ej. "0.8 US".
# Uso: bascula.py ENLACE --peso ARCHIVO [--continuo MS]
#   --continuo MS  además manda una trama cada MS milisegundos sin que se la pidan (para el POS).
import argparse, os, select, signal, sys, termios, time, tty

ap = argparse.ArgumentParser()
ap.add_argument("enlace")
ap.add_argument("--peso", required=True)
ap.add_argument("--continuo", type=int, default=0)
a = ap.parse_args()


def trama():
    peso, estado = 0.0, "ST"
    try:
        partes = open(a.peso).read().split()
        if partes:
            peso = float(partes[0])
        if len(partes) > 1 and partes[1].upper() in ("US", "ST"):
            estado = partes[1].upper()
    except (OSError, ValueError):
        pass
    signo = "-" if peso < 0 else "+"
    return f"{estado},GS,{signo}{abs(peso):07.3f}kg\r\n".encode("ascii")


def enviar():
    try:
        os.write(maestro, trama())
    except BlockingIOError:
        # Nadie lee el puerto y el búfer se llenó: se tiran las tramas viejas.
        termios.tcflush(esclavo, termios.TCIFLUSH)


maestro, esclavo = os.openpty()
os.set_blocking(maestro, False)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
tty.setraw(esclavo)  # sin eco ni edición de línea, como un puerto serie
# El extremo esclavo queda abierto aquí para que el pty siga vivo cuando el cliente cierre el puerto.
if os.path.lexists(a.enlace):
    os.unlink(a.enlace)
os.symlink(os.ttyname(esclavo), a.enlace)
print(f"bascula: {a.enlace} -> {os.ttyname(esclavo)}", flush=True)

proxima = time.monotonic()
try:
    while True:
        espera = max(0.0, proxima - time.monotonic()) if a.continuo else None
        listos, _, _ = select.select([maestro], [], [], espera)
        if listos:
            try:
                datos = os.read(maestro, 1024)
            except BlockingIOError:
                continue
            for _ in range(datos.upper().count(b"P")):
                enviar()
        if a.continuo and time.monotonic() >= proxima:
            enviar()
            proxima = time.monotonic() + a.continuo / 1000
finally:
    try:
        os.unlink(a.enlace)
    except OSError:
        pass
