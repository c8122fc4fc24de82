/*
 * Stand-in for Windows' CryptUI.dll, built as libCryptUI.so so that Mono's
 * DllImport("CryptUI.dll") finds it. Only CryptUIWizImport is provided: it reads
 * the CRYPTUI_WIZ_IMPORT_SRC_INFO that InstalaCertificados passes (UTF-16 file
 * name and password) and hands the import to Mono's certificate manager,
 *   certmgr -add -c -p <password> My <file>
 * which puts the certificate and its private key in the current user's "My"
 * store. It returns nonzero on success, 0 with errno set on failure.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <fcntl.h>
#include <unistd.h>

typedef struct {
    int32_t dwSize;
    int32_t dwSubjectChoice;
    const uint16_t *pwszFileName;
    int32_t dwFlags;
    const uint16_t *pwszPassword;
} CRYPTUI_WIZ_IMPORT_SRC_INFO;

#define CRYPTUI_WIZ_IMPORT_SUBJECT_FILE 1

static const uint16_t vazio[1] = { 0 };

/* UTF-16 to a newly allocated UTF-8 string. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, i = 0;
    char *r, *p;
    if (s == NULL)
        s = vazio;
    while (s[n])
        n++;
    r = p = malloc(n * 3 + 1);
    if (r == NULL)
        return NULL;
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = (char)c;
        else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return r;
}

int CryptUIWizImport(int dwFlags, void *hwndParent, void *pwszWizardTitle,
                     CRYPTUI_WIZ_IMPORT_SRC_INFO *pImportSrc, void *hDestCertStore)
{
    char *arquivo, *senha;
    pid_t pid;
    int status = -1;

    (void)dwFlags; (void)hwndParent; (void)pwszWizardTitle; (void)hDestCertStore;
    if (pImportSrc == NULL || pImportSrc->dwSubjectChoice != CRYPTUI_WIZ_IMPORT_SUBJECT_FILE) {
        errno = EINVAL;
        return 0;
    }
    arquivo = utf8(pImportSrc->pwszFileName);
    senha = utf8(pImportSrc->pwszPassword);
    if (arquivo == NULL || senha == NULL || access(arquivo, R_OK) != 0) {
        free(arquivo);
        free(senha);
        errno = ENOENT;
        return 0;
    }

    pid = fork();
    if (pid == 0) {
        int nulo = open("/dev/null", O_WRONLY);
        dup2(nulo, 1);
        dup2(nulo, 2);
        execlp("certmgr", "certmgr", "-add", "-c", "-p", senha, "My", arquivo, (char *)NULL);
        _exit(127);
    }
    if (pid > 0)
        waitpid(pid, &status, 0);
    free(arquivo);
    free(senha);
    if (pid < 0 || !WIFEXITED(status) || WEXITSTATUS(status) != 0) {
        errno = EACCES;
        return 0;
    }
    return 1;
}
