/* Stand-in for the native librabe_ffi library: it does no real cryptography. Every key carries the
   random identifier of the system that rabe_init made, a ciphertext keeps its policy and message
   as they are, and decryption gives the message back when the identifiers match and the key's
   attributes satisfy the policy. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>

typedef struct {
    char id[33];
    char **attrs;
    size_t n;
    char *policy;
    unsigned char *msg;
    size_t len;
} Obj;
typedef struct { Obj *pub_key; Obj *master_key; } InitKeyResult;
typedef struct { unsigned char *buffer; size_t len; } DecryptResult;

static Obj *new_obj(const char *id) {
    Obj *o = calloc(1, sizeof *o);
    memcpy(o->id, id, 32);
    return o;
}

static void free_obj(Obj *o) {
    for (size_t i = 0; i < o->n; i++) free(o->attrs[i]);
    free(o->attrs);
    free(o->policy);
    free(o->msg);
    free(o);
}

/* Policy: quoted attributes, "and" binding tighter than "or", parentheses.
   Each rule gives 1 or 0 for the key's attributes, or -1 where the policy does not parse. */
static _Thread_local const char *at;
static _Thread_local const Obj *key;

static int next(const char *word) {
    size_t len = strlen(word);
    while (*at == ' ' || *at == '\t' || *at == '\n') at++;
    if (strncmp(at, word, len)) return 0;
    at += len;
    return 1;
}

static int any(void);

static int one(void) {
    if (next("(")) {
        int v = any();
        return v < 0 || !next(")") ? -1 : v;
    }
    if (!next("\"")) return -1;
    const char *end = strchr(at, '"');
    if (!end) return -1;
    size_t len = end - at;
    int v = 0;
    for (size_t i = 0; i < key->n; i++)
        v |= strlen(key->attrs[i]) == len && !strncmp(key->attrs[i], at, len);
    at = end + 1;
    return v;
}

static int all(void) {
    int v = one();
    while (v >= 0 && next("and")) {
        int w = one();
        v = w < 0 ? -1 : v && w;
    }
    return v;
}

static int any(void) {
    int v = all();
    while (v >= 0 && next("or")) {
        int w = all();
        v = w < 0 ? -1 : v || w;
    }
    return v;
}

static int satisfies(const char *policy, const Obj *k) {
    at = policy;
    key = k;
    int v = any();
    next("");
    return *at ? -1 : v;
}

/* JSON: {"id":"...","attrs":[...],"policy":"...","msg":"<hex>"}, each field present only where the
   object has it. Quotes, backslashes and control characters in strings are written as \u00XX. */
static void put_str(FILE *f, const char *s) {
    fputc('"', f);
    for (; *s; s++)
        if (*s == '"' || *s == '\\' || (unsigned char)*s < 0x20) fprintf(f, "\\u%04x", *s);
        else fputc(*s, f);
    fputc('"', f);
}

static char *get_str(const char **q) {
    const char *s = *q + 1;
    char *out = malloc(strlen(s) + 1), *o = out;
    while (*s != '"')
        if (*s == '\\') {
            unsigned c;
            sscanf(s + 2, "%4x", &c);
            *o++ = (char)c;
            s += 6;
        } else *o++ = *s++;
    *o = 0;
    *q = s + 1;
    return out;
}

static char *to_json(const Obj *o) {
    char *json;
    size_t size;
    FILE *f = open_memstream(&json, &size);
    fprintf(f, "{\"id\":\"%s\"", o->id);
    if (o->attrs) {
        fputs(",\"attrs\":[", f);
        for (size_t i = 0; i < o->n; i++) {
            if (i) fputc(',', f);
            put_str(f, o->attrs[i]);
        }
        fputc(']', f);
    }
    if (o->policy) {
        fputs(",\"policy\":", f);
        put_str(f, o->policy);
        fputs(",\"msg\":\"", f);
        for (size_t i = 0; i < o->len; i++) fprintf(f, "%02x", o->msg[i]);
        fputc('"', f);
    }
    fputc('}', f);
    fclose(f);
    return json;
}

static Obj *from_json(const char *json) {
    const char *q = strstr(json, "\"id\":\"");
    Obj *o = new_obj(q + 6);
    if ((q = strstr(json, "\"attrs\":["))) {
        o->attrs = malloc(strlen(q) * sizeof(char *));
        for (q += 9; *q == '"'; q += *q == ',') o->attrs[o->n++] = get_str(&q);
    }
    if ((q = strstr(json, "\"policy\":"))) {
        q += 9;
        o->policy = get_str(&q);
        q = strstr(q, "\"msg\":\"") + 7;
        o->len = strcspn(q, "\"") / 2;
        o->msg = malloc(o->len + 1);
        for (size_t i = 0; i < o->len; i++) sscanf(q + 2 * i, "%2hhx", &o->msg[i]);
    }
    return o;
}

InitKeyResult rabe_init(void) {
    unsigned char r[16];
    char id[33];
    getrandom(r, sizeof r, 0);
    for (int i = 0; i < 16; i++) sprintf(id + 2 * i, "%02x", r[i]);
    return (InitKeyResult){ new_obj(id), new_obj(id) };
}

Obj *rabe_generate_sec_key(const Obj *master_key, const char **attrs, size_t attr_len) {
    Obj *o = new_obj(master_key->id);
    o->attrs = malloc((attr_len + 1) * sizeof(char *));
    for (; o->n < attr_len; o->n++) o->attrs[o->n] = strdup(attrs[o->n]);
    return o;
}

Obj *rabe_encrypt(const Obj *pub_key, const char *policy, const unsigned char *text, size_t len) {
    static const Obj none;
    if (satisfies(policy, &none) < 0) return NULL;
    Obj *o = new_obj(pub_key->id);
    o->policy = strdup(policy);
    o->msg = malloc(len + 1);
    memcpy(o->msg, text, len);
    o->len = len;
    return o;
}

DecryptResult rabe_decrypt(const Obj *cipher, const Obj *sec_key) {
    DecryptResult r = { NULL, 0 };
    if (strcmp(cipher->id, sec_key->id) || satisfies(cipher->policy, sec_key) != 1) return r;
    r.buffer = malloc(cipher->len + 1);
    memcpy(r.buffer, cipher->msg, r.len = cipher->len);
    return r;
}

void rabe_free_json(char *json) { free(json); }
void rabe_free_decrypt_result(DecryptResult result) { free(result.buffer); }

#define OBJECT(name, long_name) \
    char *rabe_##name##_to_json(const Obj *o) { return to_json(o); } \
    Obj *rabe_deserialize_##long_name(const char *json) { return from_json(json); } \
    void rabe_free_##name(Obj *o) { free_obj(o); }

OBJECT(pub_key, pub_key)
OBJECT(master_key, master_key)
OBJECT(sec_key, secret_key)
OBJECT(cipher, ciphertext)
