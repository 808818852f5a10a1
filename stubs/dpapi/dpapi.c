/*
 * Sustituto de DPAPI de Windows (crypt32.dll: CryptProtectData / CryptUnprotectData,
 * kernel32.dll: LocalFree) para correr POS, CifrarConfig y el lanzador en Linux.
 * No es compatible con los blobs de Windows: cifra con AES-256-GCM (nonce aleatorio en
 * cada llamada) bajo una llave derivada de /etc/machine-id, de la entropia del llamador y,
 * sin CRYPTPROTECT_LOCAL_MACHINE, del usuario (uid). CryptUnprotectData devuelve FALSE
 * (ERROR_INVALID_DATA) si el blob es de otra maquina, de otra entropia o fue alterado.
 * Los buferes de salida se piden con malloc y LocalFree los libera con free.
 * build.sh lo compila dos veces: libcrypt32.dll.so y libkernel32.dll.so (-DSOLO_KERNEL32).
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;

/* LocalFree: libera lo que este sustituto entrego; devuelve NULL si todo bien, como Windows. */
void *LocalFree(void *h)
{
    free(h);
    return NULL;
}

#ifndef SOLO_KERNEL32
#include <stdio.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/rand.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB;

#define CRYPTPROTECT_LOCAL_MACHINE 0x4
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_DATA 13
#define ERROR_NOT_ENOUGH_MEMORY 8

/* Formato del blob: "PDP1" | flags(1) | nonce(12) | largo desc(4, LE, bytes UTF-16 sin el 0)
 * | desc UTF-16 | cifrado | etiqueta GCM(16). Cabecera y descripcion van como AAD. */
static const uint8_t MAGIA[4] = { 'P', 'D', 'P', '1' };
#define NONCE 12
#define TAG 16
#define CAB (4 + 1 + NONCE + 4)

static int falla(int err) { errno = err; return 0; }

/* Llave = HMAC-SHA256(machine-id, "dpapi-sustituto" | flags | uid | entropia). */
static int derivar(uint8_t flags, const DATA_BLOB *ent, uint8_t llave[32])
{
    char id[128] = { 0 };
    FILE *f = fopen("/etc/machine-id", "r");
    if (!f) f = fopen("/var/lib/dbus/machine-id", "r");
    if (!f) return 0;
    size_t n = fread(id, 1, sizeof id - 1, f);
    fclose(f);
    while (n > 0 && (id[n - 1] == '\n' || id[n - 1] == ' ')) n--;
    if (n == 0) return 0;

    uint32_t uid = (flags & CRYPTPROTECT_LOCAL_MACHINE) ? 0xFFFFFFFFu : (uint32_t)getuid();
    size_t ne = (ent && ent->pbData) ? ent->cbData : 0;
    size_t nm = 15 + 1 + 4 + ne;
    uint8_t *m = malloc(nm);
    if (!m) return 0;
    memcpy(m, "dpapi-sustituto", 15);
    m[15] = flags;
    memcpy(m + 16, &uid, 4);
    if (ne) memcpy(m + 20, ent->pbData, ne);
    unsigned int largo = 0;
    uint8_t *r = HMAC(EVP_sha256(), id, (int)n, m, nm, llave, &largo);
    free(m);
    return r != NULL && largo == 32;
}

/* GCM en una sola pasada; cifrar=1 escribe etiqueta, cifrar=0 la verifica. */
static int gcm(int cifrar, const uint8_t llave[32], const uint8_t *nonce, const uint8_t *aad, int naad,
               const uint8_t *ent, int nent, uint8_t *sal, uint8_t *etiqueta)
{
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    int ok = 0, n = 0;
    if (!c) return 0;
    if (EVP_CipherInit_ex(c, EVP_aes_256_gcm(), NULL, llave, nonce, cifrar) != 1) goto fin;
    if (EVP_CipherUpdate(c, NULL, &n, aad, naad) != 1) goto fin;
    if (nent && EVP_CipherUpdate(c, sal, &n, ent, nent) != 1) goto fin;
    if (!cifrar && EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, TAG, etiqueta) != 1) goto fin;
    if (EVP_CipherFinal_ex(c, sal + nent, &n) != 1) goto fin;
    if (cifrar && EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, TAG, etiqueta) != 1) goto fin;
    ok = 1;
fin:
    EVP_CIPHER_CTX_free(c);
    return ok;
}

BOOL CryptProtectData(DATA_BLOB *pDataIn, const uint16_t *szDataDescr, DATA_BLOB *pOptionalEntropy,
                      void *pvReserved, void *pPromptStruct, uint32_t dwFlags, DATA_BLOB *pDataOut)
{
    (void)pvReserved; (void)pPromptStruct;
    if (!pDataIn || !pDataOut || (pDataIn->cbData && !pDataIn->pbData)) return falla(ERROR_INVALID_PARAMETER);
    pDataOut->cbData = 0; pDataOut->pbData = NULL;

    uint32_t ndesc = 0;
    if (szDataDescr) while (szDataDescr[ndesc]) ndesc++;
    ndesc *= 2;
    uint8_t flags = (uint8_t)(dwFlags & CRYPTPROTECT_LOCAL_MACHINE);
    uint8_t llave[32];
    if (!derivar(flags, pOptionalEntropy, llave)) return falla(ERROR_INVALID_DATA);

    size_t total = CAB + ndesc + pDataIn->cbData + TAG;
    uint8_t *b = malloc(total);
    if (!b) return falla(ERROR_NOT_ENOUGH_MEMORY);
    memcpy(b, MAGIA, 4);
    b[4] = flags;
    if (RAND_bytes(b + 5, NONCE) != 1) { free(b); return falla(ERROR_INVALID_DATA); }
    memcpy(b + 5 + NONCE, &ndesc, 4);
    if (ndesc) memcpy(b + CAB, szDataDescr, ndesc);
    if (!gcm(1, llave, b + 5, b, CAB + ndesc, pDataIn->pbData, pDataIn->cbData,
             b + CAB + ndesc, b + total - TAG)) { free(b); return falla(ERROR_INVALID_DATA); }
    pDataOut->cbData = (uint32_t)total;
    pDataOut->pbData = b;
    return 1;
}

BOOL CryptUnprotectData(DATA_BLOB *pDataIn, uint16_t **ppszDataDescr, DATA_BLOB *pOptionalEntropy,
                        void *pvReserved, void *pPromptStruct, uint32_t dwFlags, DATA_BLOB *pDataOut)
{
    (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    if (ppszDataDescr) *ppszDataDescr = NULL;
    if (!pDataIn || !pDataOut || (pDataIn->cbData && !pDataIn->pbData)) return falla(ERROR_INVALID_PARAMETER);
    pDataOut->cbData = 0; pDataOut->pbData = NULL;

    const uint8_t *b = pDataIn->pbData;
    uint32_t n = pDataIn->cbData, ndesc;
    if (n < CAB + TAG || memcmp(b, MAGIA, 4) != 0) return falla(ERROR_INVALID_DATA);
    memcpy(&ndesc, b + 5 + NONCE, 4);
    if (ndesc % 2 || ndesc > n - CAB - TAG) return falla(ERROR_INVALID_DATA);
    uint32_t nclaro = n - CAB - ndesc - TAG;

    uint8_t llave[32];
    if (!derivar(b[4], pOptionalEntropy, llave)) return falla(ERROR_INVALID_DATA);
    uint8_t *claro = malloc(nclaro ? nclaro : 1);
    if (!claro) return falla(ERROR_NOT_ENOUGH_MEMORY);
    uint8_t etiqueta[TAG];
    memcpy(etiqueta, b + n - TAG, TAG);
    if (!gcm(0, llave, b + 5, b, CAB + ndesc, b + CAB + ndesc, nclaro, claro, etiqueta))
    {
        free(claro);
        return falla(ERROR_INVALID_DATA);
    }
    if (ppszDataDescr)
    {
        uint16_t *d = malloc(ndesc + 2);
        if (!d) { free(claro); return falla(ERROR_NOT_ENOUGH_MEMORY); }
        memcpy(d, b + CAB, ndesc);
        d[ndesc / 2] = 0;
        *ppszDataDescr = d;
    }
    pDataOut->cbData = nclaro;
    pDataOut->pbData = claro;
    return 1;
}
#endif
