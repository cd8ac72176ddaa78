/*
 * Stand-in for Windows' secur32.dll (the security support provider interface), for Linux.
 * It exports the functions that EAGetMail's SspiNative declares, with the same structure layouts,
 * and hands the real work on to OpenSSL:
 *  - the Schannel package (UNISP_NAME): a TLS client (TLS 1.2 at most) over memory BIOs;
 *    the server's certificate is checked against OpenSSL's trusted certificates (SSL_CERT_FILE,
 *    SSL_CERT_DIR) and the target name, as Schannel does for a credential that asks for auto validation;
 *  - the NTLM package: NEGOTIATE, then AUTHENTICATE with an NTLMv2 response.
 * Build: gcc -shared -fPIC -o secur32.dll secur32.c -lssl -lcrypto
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <openssl/ssl.h>
#include <openssl/err.h>
#include <openssl/hmac.h>
#include <openssl/md4.h>
#include <openssl/rand.h>

typedef int32_t SECURITY_STATUS;
typedef uint32_t ULONG;

#define SEC_E_OK                    0
#define SEC_I_CONTINUE_NEEDED       0x00090312
#define SEC_E_INCOMPLETE_MESSAGE    ((SECURITY_STATUS)0x80090318)
#define SEC_E_INVALID_HANDLE        ((SECURITY_STATUS)0x80090301)
#define SEC_E_INVALID_TOKEN         ((SECURITY_STATUS)0x80090308)
#define SEC_E_INTERNAL_ERROR        ((SECURITY_STATUS)0x80090304)
#define SEC_E_SECPKG_NOT_FOUND      ((SECURITY_STATUS)0x80090305)
#define SEC_E_UNSUPPORTED_FUNCTION  ((SECURITY_STATUS)0x80090302)
#define SEC_E_WRONG_PRINCIPAL       ((SECURITY_STATUS)0x80090322)
#define SEC_E_UNTRUSTED_ROOT        ((SECURITY_STATUS)0x80090325)

#define SECBUFFER_EMPTY          0
#define SECBUFFER_DATA           1
#define SECBUFFER_TOKEN          2
#define SECBUFFER_EXTRA          5
#define SECBUFFER_STREAM_TRAILER 6
#define SECBUFFER_STREAM_HEADER  7
#define ISC_REQ_ALLOCATE_MEMORY  0x00000100
#define SECPKG_ATTR_STREAM_SIZES 4

#define TLS_HEADER   5
#define TLS_TRAILER  256
#define TLS_MAXIMUM  16384
#define NTLM_MAX_TOKEN 2888

typedef struct { uintptr_t dwLower; uintptr_t dwUpper; } SecHandle;
typedef struct { ULONG cbBuffer; ULONG BufferType; void *pvBuffer; } SecBuffer;
typedef struct { ULONG ulVersion; ULONG cBuffers; SecBuffer *pBuffers; } SecBufferDesc;
typedef struct { ULONG fCapabilities; uint16_t wVersion; uint16_t wRPCID; ULONG cbMaxToken; uint16_t *Name; uint16_t *Comment; } SecPkgInfoW;
typedef struct { ULONG cbHeader; ULONG cbTrailer; ULONG cbMaximumMessage; ULONG cBuffers; ULONG cbBlockSize; } SecPkgContext_StreamSizes;
typedef struct { uint16_t *User; ULONG UserLength; uint16_t *Domain; ULONG DomainLength; uint16_t *Password; ULONG PasswordLength; ULONG Flags; } SEC_WINNT_AUTH_IDENTITY_W;

enum { PACKAGE_TLS = 1, PACKAGE_NTLM = 2 };

/* a credential: the package, and for NTLM the identity (UTF-16LE, as given) */
typedef struct {
    int package;
    SSL_CTX *ssl_ctx;
    uint16_t *user, *domain, *password;
    size_t user_len, domain_len, password_len;
} Credential;

/* a context: a TLS connection over memory BIOs, or the state of an NTLM exchange */
typedef struct {
    int package;
    SSL *ssl;
    BIO *in, *out;
} Context;

static const char TLS_NAME[] = "Microsoft Unified Security Protocol Provider";

/* compares a UTF-16 string with an ASCII one */
static int wide_equals(const uint16_t *wide, const char *text)
{
    if (!wide) return 0;
    for (; *text; wide++, text++) {
        if (*wide != (uint16_t)(unsigned char)*text) return 0;
    }
    return *wide == 0;
}

static uint16_t *wide_copy(const uint16_t *wide, size_t len)
{
    uint16_t *copy = calloc(len + 1, sizeof(uint16_t));
    if (wide && len) memcpy(copy, wide, len * sizeof(uint16_t));
    return copy;
}

static SecBuffer *find_buffer(SecBufferDesc *desc, ULONG type)
{
    if (!desc) return NULL;
    for (ULONG i = 0; i < desc->cBuffers; i++) {
        if (desc->pBuffers[i].BufferType == type) return &desc->pBuffers[i];
    }
    return NULL;
}

/* hands out bytes as the output token: allocated when asked, else copied into the caller's buffer */
static SECURITY_STATUS put_token(SecBufferDesc *output, ULONG request, const unsigned char *data, size_t len)
{
    SecBuffer *token = find_buffer(output, SECBUFFER_TOKEN);
    if (!token) return len ? SEC_E_INTERNAL_ERROR : SEC_E_OK;
    if (request & ISC_REQ_ALLOCATE_MEMORY) {
        token->pvBuffer = len ? malloc(len) : NULL;
    } else if (token->cbBuffer < len) {
        return SEC_E_INTERNAL_ERROR;
    }
    if (len) memcpy(token->pvBuffer, data, len);
    token->cbBuffer = (ULONG)len;
    return SEC_E_OK;
}

/* the length of the TLS record at data, or 0 while it is not whole */
static size_t record_length(const unsigned char *data, size_t len)
{
    if (len < TLS_HEADER) return 0;
    size_t record = TLS_HEADER + ((size_t)data[3] << 8 | data[4]);
    return record <= len ? record : 0;
}

SECURITY_STATUS AcquireCredentialsHandleW(uint16_t *principal, uint16_t *package, ULONG use, void *logon_id,
    void *auth_data, void *get_key, void *get_key_arg, SecHandle *credential, void *expiry)
{
    Credential *cred = calloc(1, sizeof(Credential));
    if (wide_equals(package, TLS_NAME)) {
        cred->package = PACKAGE_TLS;
        cred->ssl_ctx = SSL_CTX_new(TLS_client_method());
        SSL_CTX_set_max_proto_version(cred->ssl_ctx, TLS1_2_VERSION);
        SSL_CTX_set_default_verify_paths(cred->ssl_ctx);
        SSL_CTX_set_verify(cred->ssl_ctx, SSL_VERIFY_PEER, NULL);
    } else if (wide_equals(package, "NTLM")) {
        SEC_WINNT_AUTH_IDENTITY_W *identity = auth_data;
        cred->package = PACKAGE_NTLM;
        if (identity) {
            cred->user = wide_copy(identity->User, identity->UserLength);
            cred->user_len = identity->UserLength;
            cred->domain = wide_copy(identity->Domain, identity->Domain ? identity->DomainLength : 0);
            cred->domain_len = identity->Domain ? identity->DomainLength : 0;
            cred->password = wide_copy(identity->Password, identity->PasswordLength);
            cred->password_len = identity->PasswordLength;
        }
    } else {
        free(cred);
        return SEC_E_SECPKG_NOT_FOUND;
    }
    credential->dwLower = (uintptr_t)cred;
    credential->dwUpper = 0;
    return SEC_E_OK;
}

SECURITY_STATUS FreeCredentialsHandle(SecHandle *credential)
{
    Credential *cred = credential ? (Credential *)credential->dwLower : NULL;
    if (!cred) return SEC_E_INVALID_HANDLE;
    if (cred->ssl_ctx) SSL_CTX_free(cred->ssl_ctx);
    free(cred->user);
    free(cred->domain);
    free(cred->password);
    free(cred);
    credential->dwLower = 0;
    return SEC_E_OK;
}

SECURITY_STATUS DeleteSecurityContext(SecHandle *context)
{
    Context *ctx = context ? (Context *)context->dwLower : NULL;
    if (!ctx) return SEC_E_INVALID_HANDLE;
    if (ctx->ssl) SSL_free(ctx->ssl); /* frees the BIOs too */
    free(ctx);
    context->dwLower = 0;
    return SEC_E_OK;
}

SECURITY_STATUS FreeContextBuffer(void *buffer)
{
    free(buffer);
    return SEC_E_OK;
}

SECURITY_STATUS CompleteAuthToken(SecHandle *context, SecBufferDesc *token)
{
    return SEC_E_OK;
}

SECURITY_STATUS QuerySecurityPackageInfoW(uint16_t *package, SecPkgInfoW **info)
{
    int tls = wide_equals(package, TLS_NAME);
    if (!tls && !wide_equals(package, "NTLM")) return SEC_E_SECPKG_NOT_FOUND;
    *info = calloc(1, sizeof(SecPkgInfoW));
    (*info)->wVersion = 1;
    (*info)->cbMaxToken = tls ? TLS_MAXIMUM + TLS_HEADER + TLS_TRAILER : NTLM_MAX_TOKEN;
    return SEC_E_OK;
}

SECURITY_STATUS QueryContextAttributesW(SecHandle *context, ULONG attribute, void *buffer)
{
    if (attribute != SECPKG_ATTR_STREAM_SIZES) return SEC_E_UNSUPPORTED_FUNCTION;
    SecPkgContext_StreamSizes *sizes = buffer;
    sizes->cbHeader = TLS_HEADER;
    sizes->cbTrailer = TLS_TRAILER;
    sizes->cbMaximumMessage = TLS_MAXIMUM;
    sizes->cBuffers = 4;
    sizes->cbBlockSize = 16;
    return SEC_E_OK;
}

/* ---- TLS ---- */

/* feeds whole records from the input token until the handshake is done, and hands out what OpenSSL has to send */
static SECURITY_STATUS tls_handshake(Context *ctx, SecBufferDesc *input, SecBufferDesc *output, ULONG request)
{
    SecBuffer *token = find_buffer(input, SECBUFFER_TOKEN);
    const unsigned char *data = token ? token->pvBuffer : NULL;
    size_t len = token ? token->cbBuffer : 0, used = 0, record;
    int done = 0, result;

    if (token && !record_length(data, len)) return SEC_E_INCOMPLETE_MESSAGE;
    if (!token) {
        result = SSL_do_handshake(ctx->ssl);
        done = result == 1;
    }
    while (!done && (record = record_length(data + used, len - used)) != 0) {
        BIO_write(ctx->in, data + used, (int)record);
        used += record;
        result = SSL_do_handshake(ctx->ssl);
        done = result == 1;
        if (!done && SSL_get_error(ctx->ssl, result) != SSL_ERROR_WANT_READ) {
            long verify = SSL_get_verify_result(ctx->ssl);
            if (verify == X509_V_ERR_HOSTNAME_MISMATCH || verify == X509_V_ERR_IP_ADDRESS_MISMATCH) return SEC_E_WRONG_PRINCIPAL;
            return verify != X509_V_OK ? SEC_E_UNTRUSTED_ROOT : SEC_E_INTERNAL_ERROR;
        }
    }

    size_t pending = BIO_ctrl_pending(ctx->out);
    unsigned char *bytes = malloc(pending ? pending : 1);
    BIO_read(ctx->out, bytes, (int)pending);
    SECURITY_STATUS status = put_token(output, request, bytes, pending);
    free(bytes);
    if (status != SEC_E_OK) return status;

    if (input && input->cBuffers > 1 && used < len) {
        input->pBuffers[1].BufferType = SECBUFFER_EXTRA;
        input->pBuffers[1].cbBuffer = (ULONG)(len - used);
    }
    return done ? SEC_E_OK : SEC_I_CONTINUE_NEEDED;
}

SECURITY_STATUS EncryptMessage(SecHandle *context, ULONG quality, SecBufferDesc *message, ULONG sequence)
{
    Context *ctx = context ? (Context *)context->dwLower : NULL;
    SecBuffer *header = find_buffer(message, SECBUFFER_STREAM_HEADER);
    SecBuffer *data = find_buffer(message, SECBUFFER_DATA);
    SecBuffer *trailer = find_buffer(message, SECBUFFER_STREAM_TRAILER);
    if (!ctx || !ctx->ssl) return SEC_E_INVALID_HANDLE;
    if (!header || !data || !trailer) return SEC_E_INVALID_TOKEN;
    if (SSL_write(ctx->ssl, data->pvBuffer, (int)data->cbBuffer) <= 0) return SEC_E_INTERNAL_ERROR;
    size_t record = BIO_ctrl_pending(ctx->out);
    if (record > header->cbBuffer + data->cbBuffer + trailer->cbBuffer) return SEC_E_INTERNAL_ERROR;
    /* header, data and trailer lie one after the other: the record fills them */
    BIO_read(ctx->out, header->pvBuffer, (int)record);
    trailer->cbBuffer = (ULONG)(record - header->cbBuffer - data->cbBuffer);
    return SEC_E_OK;
}

SECURITY_STATUS DecryptMessage(SecHandle *context, SecBufferDesc *message, ULONG sequence, ULONG *quality)
{
    Context *ctx = context ? (Context *)context->dwLower : NULL;
    SecBuffer *data = find_buffer(message, SECBUFFER_DATA);
    static unsigned char plain[TLS_MAXIMUM + 2048];
    if (!ctx || !ctx->ssl) return SEC_E_INVALID_HANDLE;
    if (!data || message->cBuffers < 4) return SEC_E_INVALID_TOKEN;

    unsigned char *bytes = data->pvBuffer;
    size_t len = data->cbBuffer, record = record_length(bytes, len);
    if (!record) return SEC_E_INCOMPLETE_MESSAGE;
    BIO_write(ctx->in, bytes, (int)record);
    int read = SSL_read(ctx->ssl, plain, sizeof(plain));
    if (read < 0) read = 0;
    /* one record, decrypted in place */
    memcpy(bytes + TLS_HEADER, plain, (size_t)read);
    SecBuffer *buffers = message->pBuffers;
    buffers[0] = (SecBuffer){ TLS_HEADER, SECBUFFER_STREAM_HEADER, bytes };
    buffers[1] = (SecBuffer){ (ULONG)read, SECBUFFER_DATA, bytes + TLS_HEADER };
    buffers[2] = (SecBuffer){ (ULONG)(record - TLS_HEADER - read), SECBUFFER_STREAM_TRAILER, bytes + TLS_HEADER + read };
    buffers[3] = (record < len) ? (SecBuffer){ (ULONG)(len - record), SECBUFFER_EXTRA, bytes + record }
                                : (SecBuffer){ 0, SECBUFFER_EMPTY, NULL };
    return SEC_E_OK;
}

/* ---- NTLM ---- */

#define NTLM_FLAGS 0xa2088207u /* UNICODE, OEM, REQUEST_TARGET, NTLM, ALWAYS_SIGN, EXTENDED_SESSIONSECURITY, 128, 56 */

static void put16(unsigned char *p, uint16_t v) { p[0] = v & 0xff; p[1] = v >> 8; }
static void put32(unsigned char *p, uint32_t v) { put16(p, v & 0xffff); put16(p + 2, v >> 16); }
static uint16_t get16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t get32(const unsigned char *p) { return get16(p) | (uint32_t)get16(p + 2) << 16; }

/* writes a field (length, room, offset) at field and its bytes at the end of message */
static void put_field(unsigned char *message, size_t *end, unsigned char *field, const void *data, size_t len)
{
    put16(field, (uint16_t)len);
    put16(field + 2, (uint16_t)len);
    put32(field + 4, (uint32_t)*end);
    memcpy(message + *end, data, len);
    *end += len;
}

static size_t ntlm_negotiate(unsigned char *message)
{
    memset(message, 0, 32);
    memcpy(message, "NTLMSSP", 8);
    put32(message + 8, 1);
    put32(message + 12, NTLM_FLAGS);
    put32(message + 20, 32);
    put32(message + 28, 32);
    return 32;
}

static SECURITY_STATUS ntlm_authenticate(Credential *cred, const unsigned char *challenge, size_t len, unsigned char *message, size_t *size)
{
    if (len < 32 || memcmp(challenge, "NTLMSSP", 8) != 0 || get32(challenge + 8) != 2) return SEC_E_INVALID_TOKEN;
    const unsigned char *server_challenge = challenge + 24;
    const unsigned char *target_info = NULL;
    size_t target_len = 0;
    if (len >= 48 && (get32(challenge + 20) & 0x00800000)) { /* NEGOTIATE_TARGET_INFO */
        target_len = get16(challenge + 40);
        size_t offset = get32(challenge + 44);
        if (offset + target_len > len) return SEC_E_INVALID_TOKEN;
        target_info = challenge + offset;
    }

    /* NTOWFv2 = HMAC_MD5(MD4(password), upper-case user followed by domain), all UTF-16LE */
    unsigned char nt_hash[16], key[16], proof[16];
    unsigned int out_len;
    MD4((const unsigned char *)cred->password, cred->password_len * 2, nt_hash);
    size_t id_len = (cred->user_len + cred->domain_len) * 2;
    unsigned char *id = malloc(id_len + 1);
    for (size_t i = 0; i < cred->user_len; i++) {
        uint16_t c = cred->user[i];
        put16(id + 2 * i, (c >= 'a' && c <= 'z') ? c - 32 : c);
    }
    for (size_t i = 0; i < cred->domain_len; i++) put16(id + 2 * (cred->user_len + i), cred->domain[i]);
    HMAC(EVP_md5(), nt_hash, 16, id, id_len, key, &out_len);
    free(id);

    /* the client's blob: version, time stamp, client challenge, target info */
    size_t blob_len = 28 + target_len + 4;
    unsigned char *blob = calloc(1, 8 + blob_len);
    unsigned char *temp = blob + 8;
    memcpy(blob, server_challenge, 8);
    temp[0] = 1;
    temp[1] = 1;
    uint64_t stamp = ((uint64_t)time(NULL) + 11644473600ull) * 10000000ull;
    put32(temp + 8, (uint32_t)stamp);
    put32(temp + 12, (uint32_t)(stamp >> 32));
    RAND_bytes(temp + 16, 8);
    if (target_len) memcpy(temp + 28, target_info, target_len);
    HMAC(EVP_md5(), key, 16, blob, 8 + blob_len, proof, &out_len);

    unsigned char lm_input[16], lm[24];
    memcpy(lm_input, server_challenge, 8);
    memcpy(lm_input + 8, temp + 16, 8);
    HMAC(EVP_md5(), key, 16, lm_input, 16, lm, &out_len);
    memcpy(lm + 16, temp + 16, 8);

    size_t end = 64;
    if (end + 24 + 16 + blob_len + id_len + 16 > NTLM_MAX_TOKEN) {
        free(blob);
        return SEC_E_INTERNAL_ERROR;
    }
    memset(message, 0, end);
    memcpy(message, "NTLMSSP", 8);
    put32(message + 8, 3);
    put_field(message, &end, message + 12, lm, 24);
    unsigned char *nt_response = malloc(16 + blob_len);
    memcpy(nt_response, proof, 16);
    memcpy(nt_response + 16, temp, blob_len);
    put_field(message, &end, message + 20, nt_response, 16 + blob_len);
    free(nt_response);
    unsigned char *text = malloc((cred->domain_len + cred->user_len) * 2 + 1);
    for (size_t i = 0; i < cred->domain_len; i++) put16(text + 2 * i, cred->domain[i]);
    put_field(message, &end, message + 28, text, cred->domain_len * 2);
    for (size_t i = 0; i < cred->user_len; i++) put16(text + 2 * i, cred->user[i]);
    put_field(message, &end, message + 36, text, cred->user_len * 2);
    free(text);
    put_field(message, &end, message + 44, "", 0);
    put_field(message, &end, message + 52, "", 0);
    put32(message + 60, get32(challenge + 20) & ~0x00000002u); /* the strings are UTF-16: not OEM */
    free(blob);
    *size = end;
    return SEC_E_OK;
}

static SECURITY_STATUS ntlm_step(Credential *cred, Context *ctx, SecBufferDesc *input, SecBufferDesc *output, ULONG request)
{
    unsigned char message[NTLM_MAX_TOKEN];
    size_t size;
    SecBuffer *token = find_buffer(input, SECBUFFER_TOKEN);
    if (!token) {
        size = ntlm_negotiate(message);
        SECURITY_STATUS status = put_token(output, request, message, size);
        return status == SEC_E_OK ? SEC_I_CONTINUE_NEEDED : status;
    }
    SECURITY_STATUS status = ntlm_authenticate(cred, token->pvBuffer, token->cbBuffer, message, &size);
    return status == SEC_E_OK ? put_token(output, request, message, size) : status;
}

SECURITY_STATUS InitializeSecurityContextW(SecHandle *credential, SecHandle *context, uint16_t *target,
    ULONG request, ULONG reserved1, ULONG data_rep, SecBufferDesc *input, ULONG reserved2,
    SecHandle *new_context, SecBufferDesc *output, ULONG *attributes, void *expiry)
{
    Credential *cred = credential ? (Credential *)credential->dwLower : NULL;
    Context *ctx = context ? (Context *)context->dwLower : NULL;
    if (!cred) return SEC_E_INVALID_HANDLE;
    if (!ctx) {
        ctx = calloc(1, sizeof(Context));
        ctx->package = cred->package;
        if (cred->package == PACKAGE_TLS) {
            ctx->ssl = SSL_new(cred->ssl_ctx);
            ctx->in = BIO_new(BIO_s_mem());
            ctx->out = BIO_new(BIO_s_mem());
            SSL_set_bio(ctx->ssl, ctx->in, ctx->out);
            SSL_set_connect_state(ctx->ssl);
            /* the target name that the certificate must be for: a host name or an IP address */
            char name[256] = "";
            for (size_t i = 0; target && target[i] && i < sizeof(name) - 1; i++) name[i] = (char)target[i];
            if (name[0] && !X509_VERIFY_PARAM_set1_ip_asc(SSL_get0_param(ctx->ssl), name)) SSL_set1_host(ctx->ssl, name);
        }
    }
    if (new_context) {
        new_context->dwLower = (uintptr_t)ctx;
        new_context->dwUpper = 0;
    }
    if (attributes) *attributes = request;
    return ctx->package == PACKAGE_TLS ? tls_handshake(ctx, input, output, request)
                                       : ntlm_step(cred, ctx, input, output, request);
}
