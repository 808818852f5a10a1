#!/bin/sh
# Compila el sustituto de DPAPI (dpapi.c) con los nombres que el cargador de .NET prueba en
# Linux para [DllImport("crypt32.dll")] y [DllImport("kernel32.dll")]. Necesita gcc y libssl-dev.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -Wextra -o libcrypt32.dll.so dpapi.c -lcrypto
gcc -shared -fPIC -O2 -Wall -Wextra -DSOLO_KERNEL32 -o libkernel32.dll.so dpapi.c
