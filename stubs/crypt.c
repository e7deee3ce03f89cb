/*
 * Replacement for crypt.dll, the key kit's RSA library; not the original.
 * It gives R_GenerateRsaKeys, as NativeHelper declares it, and hands the work to
 * OpenSSL's libcrypto. Built by the Makefile into crypt.dll.so.
 */
#include <openssl/bn.h>
#include <openssl/core_names.h>
#include <openssl/evp.h>

typedef struct {
    unsigned int bits;              /* length in bits of modulus */
    unsigned char modulus[128];
    unsigned char exponent[128];    /* public exponent */
} R_RSA_PUBLIC_KEY;

typedef struct {
    unsigned int bits;
    unsigned char modulus[128];
    unsigned char publicExponent[128];
    unsigned char exponent[128];         /* private exponent */
    unsigned char prime[2][64];          /* p, q */
    unsigned char primeExponent[2][64];  /* d mod (p-1), d mod (q-1) */
    unsigned char coefficient[64];       /* q^-1 mod p */
} R_RSA_PRIVATE_KEY;

/* Writes the number named by param big-endian, right-aligned and zero-padded in to. */
static int put(const EVP_PKEY *key, const char *param, unsigned char *to, int len)
{
    BIGNUM *bn = NULL;
    int ok = EVP_PKEY_get_bn_param(key, param, &bn) && BN_bn2binpad(bn, to, len) == len;
    BN_free(bn);
    return ok;
}

int R_GenerateRsaKeys(R_RSA_PUBLIC_KEY *pub, R_RSA_PRIVATE_KEY *pri)
{
    EVP_PKEY *key = EVP_PKEY_Q_keygen(NULL, NULL, "RSA", (size_t)1024);
    int ok = key != NULL
        && put(key, OSSL_PKEY_PARAM_RSA_N, pub->modulus, 128)
        && put(key, OSSL_PKEY_PARAM_RSA_E, pub->exponent, 128)
        && put(key, OSSL_PKEY_PARAM_RSA_N, pri->modulus, 128)
        && put(key, OSSL_PKEY_PARAM_RSA_E, pri->publicExponent, 128)
        && put(key, OSSL_PKEY_PARAM_RSA_D, pri->exponent, 128)
        && put(key, OSSL_PKEY_PARAM_RSA_FACTOR1, pri->prime[0], 64)
        && put(key, OSSL_PKEY_PARAM_RSA_FACTOR2, pri->prime[1], 64)
        && put(key, OSSL_PKEY_PARAM_RSA_EXPONENT1, pri->primeExponent[0], 64)
        && put(key, OSSL_PKEY_PARAM_RSA_EXPONENT2, pri->primeExponent[1], 64)
        && put(key, OSSL_PKEY_PARAM_RSA_COEFFICIENT1, pri->coefficient, 64);
    EVP_PKEY_free(key);
    if (!ok)
        return 1;
    pub->bits = pri->bits = 1024;
    return 0;
}
