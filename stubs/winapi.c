/* Stand-in for four Windows calls that Mono lacks, mapped here from kernel32.dll and crypt32.dll by src/App.config:
 * GetVolumeInformation gives the serial of the file system (statvfs's f_fsid); CryptProtectData and CryptUnprotectData
 * seal bytes for the current user with AES-256-GCM (OpenSSL's libcrypto) under a random key kept with mode 0600 in the
 * user's home; LocalFree frees what they give. */
#include <fcntl.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/statvfs.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

typedef struct { int32_t size; uint8_t *data; } Blob;

int GetVolumeInformation(const uint16_t *root, void *name, int nameSize, uint32_t *serial, uint32_t *maxComponent,
                         uint32_t *flags, void *fileSystem, int fileSystemSize) {
    char path[4096];
    size_t n = 0;
    for (; root && *root && n + 3 < sizeof path; root++) {
        if (*root < 0x80) path[n++] = (char)*root;
        else if (*root < 0x800) { path[n++] = 0xC0 | *root >> 6; path[n++] = 0x80 | (*root & 0x3F); }
        else { path[n++] = 0xE0 | *root >> 12; path[n++] = 0x80 | (*root >> 6 & 0x3F); path[n++] = 0x80 | (*root & 0x3F); }
    }
    path[n] = 0;
    struct statvfs info;
    if (statvfs(path, &info) != 0) return 0;
    *serial = (uint32_t)info.f_fsid;
    *maxComponent = (uint32_t)info.f_namemax;
    *flags = 0;
    return 1;
}

void *LocalFree(void *pointer) {
    free(pointer);
    return NULL;
}

static int user_key(uint8_t key[32]) {
    const char *home = getenv("HOME");
    struct passwd *user = home ? NULL : getpwuid(getuid());
    if (user) home = user->pw_dir;
    char path[4096], temp[4200];
    if (!home || snprintf(path, sizeof path, "%s/.dpapi-stand-in.key", home) >= (int)sizeof path) return 0;
    if (access(path, F_OK) != 0) {
        snprintf(temp, sizeof temp, "%s.%d", path, (int)getpid());
        int fd = open(temp, O_WRONLY | O_CREAT | O_TRUNC, 0600);
        if (fd < 0) return 0;
        int ok = RAND_bytes(key, 32) == 1 && write(fd, key, 32) == 32;
        close(fd);
        if (ok) link(temp, path);
        unlink(temp);
    }
    int fd = open(path, O_RDONLY);
    if (fd < 0) return 0;
    int ok = read(fd, key, 32) == 32;
    close(fd);
    return ok;
}

static int gcm(int encrypt, const uint8_t *key, const uint8_t *nonce, const uint8_t *in, int size, uint8_t *out, uint8_t *tag) {
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int n = 0, ok = ctx && EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, nonce, encrypt)
        && (encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, 16, tag))
        && EVP_CipherUpdate(ctx, out, &n, in, size)
        && EVP_CipherFinal_ex(ctx, out + n, &n)
        && (!encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, 16, tag));
    EVP_CIPHER_CTX_free(ctx);
    return ok;
}

int CryptProtectData(Blob *in, const void *description, void *entropy, void *reserved, void *prompt, int flags, Blob *out) {
    uint8_t key[32];
    if (!user_key(key) || !(out->data = malloc(in->size + 28))) return 0;
    out->size = in->size + 28;
    if (RAND_bytes(out->data, 12) == 1 && gcm(1, key, out->data, in->data, in->size, out->data + 12, out->data + 12 + in->size))
        return 1;
    free(out->data);
    out->data = NULL;
    return 0;
}

int CryptUnprotectData(Blob *in, void *description, void *entropy, void *reserved, void *prompt, int flags, Blob *out) {
    uint8_t key[32];
    if (in->size < 28 || !user_key(key) || !(out->data = malloc(in->size - 27))) return 0;
    out->size = in->size - 28;
    if (gcm(0, key, in->data, in->data + 12, out->size, out->data, in->data + 12 + out->size)) return 1;
    free(out->data);
    out->data = NULL;
    return 0;
}
