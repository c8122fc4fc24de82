/*
 * Stand-in for the vendor's native EFD-Reinf library (EFDReinf.dll), built as libEFDReinf.so
 * so that Mono's DllImport("EFDReinf.dll") finds it. It reaches no web service and no key:
 *   Assinar            the XML with a ds:Signature holding only KeyInfo/KeyName = the
 *                      certificate name (no signature value is computed);
 *   Processar          a lot receipt (retornoLoteEventosAssincrono) with a protocol number
 *                      taken from the transaction and the body, and the id of each event sent;
 *   Consultar          the answer for the numeroProtocolo of the body, echoed;
 *   ValidarSchemaReinf "" for a well-formed document whose root is Reinf, else the error
 *                      (no schema is read).
 * An input it needs that is empty gives an "Erro: ..." text. Strings are UTF-8; the returned
 * ones are malloc'ed, and Mono frees them.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char *texto(const char *formato, ...)
{
    va_list a;
    int n;
    char *r;
    va_start(a, formato);
    n = vsnprintf(NULL, 0, formato, a);
    va_end(a);
    r = malloc(n + 1);
    va_start(a, formato);
    vsnprintf(r, n + 1, formato, a);
    va_end(a);
    return r;
}

static int vazio(const char *s)
{
    return s == NULL || *s == 0;
}

/* The name with &, < and > escaped. */
static char *escapa(const char *s)
{
    char *r = malloc(strlen(s) * 5 + 1), *p = r;
    for (; *s; s++)
        p += *s == '&' ? sprintf(p, "&amp;") : *s == '<' ? sprintf(p, "&lt;") : *s == '>' ? sprintf(p, "&gt;") : sprintf(p, "%c", *s);
    *p = 0;
    return r;
}

char *Assinar(const char *nomeCertificado, const char *xml)
{
    const char *fim, *p;
    char *nome, *r;
    if (vazio(nomeCertificado))
        return texto("Erro: certificado não informado.");
    if (vazio(xml) || (fim = strstr(xml, "</")) == NULL)
        return texto("Erro: XML não informado.");
    while ((p = strstr(fim + 2, "</")) != NULL)
        fim = p;
    nome = escapa(nomeCertificado);
    r = texto("%.*s<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><KeyInfo><KeyName>%s</KeyName></KeyInfo></Signature>%s",
              (int)(fim - xml), xml, nome, fim);
    free(nome);
    return r;
}

static char *erroEntrada(const char *xmlBody, const char *certificadoNome)
{
    if (vazio(xmlBody))
        return texto("Erro: XML não informado.");
    if (vazio(certificadoNome))
        return texto("Erro: certificado não informado.");
    return NULL;
}

char *Processar(int32_t codTransacao, int32_t servico, const char *url, const char *dirSchema, const char *xmlHeader,
                const char *xmlBody, const char *certificadoNome, int32_t traceProc, const char *defaultProxy,
                const char *enderecoProxy, const char *usuarioProxy, const char *senhaProxy)
{
    char *r = erroEntrada(xmlBody, certificadoNome), *eventos, *e;
    const char *p, *f;
    unsigned long h = 5381;
    if (r != NULL)
        return r;
    for (p = xmlBody; *p; p++)
        h = (h * 33 + (unsigned char)*p) % 1000000000UL;
    eventos = texto("");
    /* every id="..." attribute of the lot is an event */
    for (p = xmlBody; (p = strstr(p, " id=\"")) != NULL; p = f) {
        p += 5;
        if ((f = strchr(p, '"')) == NULL)
            break;
        e = texto("%s<evento id=\"%.*s\"/>", eventos, (int)(f - p), p);
        free(eventos);
        eventos = e;
    }
    r = texto("<Reinf><retornoLoteEventosAssincrono><status><cdResposta>1</cdResposta><descResposta>Lote recebido com sucesso.</descResposta></status>"
              "<dadosRecepcaoLote><protocoloEnvio>1.%d.%09lu</protocoloEnvio></dadosRecepcaoLote><retornoEventos>%s</retornoEventos>"
              "</retornoLoteEventosAssincrono></Reinf>", codTransacao, h, eventos);
    free(eventos);
    return r;
}

char *Consultar(int32_t codTransacao, int32_t servico, const char *url, const char *dirSchema, const char *xmlHeader,
                const char *xmlBody, const char *certificadoNome, int32_t traceProc, const char *defaultProxy,
                const char *enderecoProxy, const char *usuarioProxy, const char *senhaProxy)
{
    char *r = erroEntrada(xmlBody, certificadoNome);
    const char *p, *f;
    if (r != NULL)
        return r;
    if ((p = strstr(xmlBody, "<numeroProtocolo>")) == NULL || (f = strchr(p += 17, '<')) == NULL || f == p)
        return texto("Erro: numeroProtocolo não informado.");
    return texto("<Reinf><retornoLoteEventosAssincrono><status><cdResposta>2</cdResposta><descResposta>Lote processado.</descResposta></status>"
                 "<dadosRecepcaoLote><protocoloEnvio>%.*s</protocoloEnvio></dadosRecepcaoLote></retornoLoteEventosAssincrono></Reinf>",
                 (int)(f - p), p);
}

/* Length of the name that starts at s. */
static int nome(const char *s)
{
    int n = 0;
    while (s[n] && !strchr(" \t\r\n/>", s[n]))
        n++;
    return n;
}

char *ValidarSchemaReinf(const char *dirSchema, const char *xml)
{
    const char *pilha[256], *p = xml, *f, *raiz = NULL;
    int n = 0, t, fechado = 0;
    if (vazio(xml))
        return texto("XML não informado.");
    while ((p = strchr(p, '<')) != NULL) {
        if (!strncmp(p, "<?", 2) || !strncmp(p, "<!--", 4) || !strncmp(p, "<![CDATA[", 9)) {
            f = strstr(p, p[1] == '?' ? "?>" : p[2] == '-' ? "-->" : "]]>");
            if (f == NULL)
                return texto("Fim inesperado do XML.");
            p = f + 2;
            continue;
        }
        if (p[1] == '/') {
            t = nome(p + 2);
            if (n == 0 || t != nome(pilha[n - 1]) || strncmp(p + 2, pilha[n - 1], t))
                return texto("Marca de fechamento </%.*s> fora de ordem.", t, p + 2);
            fechado = --n == 0;
        } else {
            t = nome(++p);
            if (t == 0)
                return texto("Marca sem nome.");
            if (fechado)
                return texto("Elemento <%.*s> depois do elemento raiz.", t, p);
            if (raiz == NULL)
                raiz = p;
            for (f = p + t; *f && *f != '>'; f++)
                if (*f == '"' || *f == '\'')
                    if ((f = strchr(f + 1, *f)) == NULL)
                        return texto("Fim inesperado do XML.");
            if (*f == 0)
                return texto("Fim inesperado do XML.");
            if (f[-1] != '/') {
                if (n == 256)
                    return texto("Aninhamento profundo demais.");
                pilha[n++] = p;
            } else
                fechado = n == 0;
            p = f;
        }
        p++;
    }
    if (raiz == NULL)
        return texto("Nenhum elemento no XML.");
    if (n > 0)
        return texto("Elemento <%.*s> não fechado.", nome(pilha[n - 1]), pilha[n - 1]);
    t = nome(raiz);
    f = memchr(raiz, ':', t) ? (const char *)memchr(raiz, ':', t) + 1 : raiz;
    if (t - (f - raiz) != 5 || strncmp(f, "Reinf", 5))
        return texto("O elemento raiz %.*s não é Reinf.", t, raiz);
    return texto("");
}
