/*
 * Windows kernel32 INI 读写函数的替身（stub）：GetPrivateProfileString、WritePrivateProfileString。
 * 构建时编译为 libkernel32.so 放在程序目录，Mono 按 DllImport("kernel32") 载入。
 * 与 Windows 相同：节名、键名不区分大小写，名称与值去掉首尾空白，值两端成对的引号去掉，
 * 以 ; 开头的行为注释；路径中的反斜杠按目录分隔符处理。
 * 读写时对文件加 flock 锁，同一程序的多个线程及多个进程同时读写不会读到写了一半的文件。
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

/* 查找结果：节是否存在、节内最后一个非空行之后的位置、键是否存在及其值的位置 */
typedef struct {
    int sec_found;
    size_t sec_end;
    int key_found;
    size_t val_b, val_e;
} hit_t;

static char *unix_path(const char *p)
{
    char *s = strdup(p), *c;
    for (c = s; *c; c++)
        if (*c == '\\')
            *c = '/';
    return s;
}

static char *read_all(int fd, size_t *len)
{
    struct stat st;
    size_t n = 0;
    ssize_t r;
    char *buf;
    if (fstat(fd, &st) != 0)
        st.st_size = 0;
    buf = malloc(st.st_size + 1);
    while (buf && n < (size_t)st.st_size && (r = pread(fd, buf + n, st.st_size - n, n)) > 0)
        n += r;
    *len = n;
    return buf;
}

static void trim(const char *buf, size_t *b, size_t *e)
{
    while (*b < *e && (buf[*b] == ' ' || buf[*b] == '\t'))
        (*b)++;
    while (*e > *b && (buf[*e - 1] == ' ' || buf[*e - 1] == '\t'))
        (*e)--;
}

static int name_is(const char *buf, size_t b, size_t e, const char *name)
{
    return strlen(name) == e - b && strncasecmp(buf + b, name, e - b) == 0;
}

static void find(const char *buf, size_t len, const char *section, const char *key, hit_t *h)
{
    size_t p = 0, next, b, e;
    int in = 0;
    memset(h, 0, sizeof(*h));
    while (p < len) {
        const char *nl = memchr(buf + p, '\n', len - p);
        next = nl ? (size_t)(nl - buf) + 1 : len;
        b = p;
        e = nl ? (size_t)(nl - buf) : len;
        if (e > b && buf[e - 1] == '\r')
            e--;
        trim(buf, &b, &e);
        if (b < e && buf[b] == '[') {
            /* 只认第一个同名的节 */
            const char *rb = memchr(buf + b, ']', e - b);
            size_t nb = b + 1, ne = rb ? (size_t)(rb - buf) : e;
            trim(buf, &nb, &ne);
            in = !h->sec_found && name_is(buf, nb, ne, section);
            if (in) {
                h->sec_found = 1;
                h->sec_end = next;
            }
        } else if (in && b < e) {
            const char *eq = memchr(buf + b, '=', e - b);
            if (buf[b] != ';' && eq) {
                size_t kb = b, ke = (size_t)(eq - buf);
                trim(buf, &kb, &ke);
                if (name_is(buf, kb, ke, key)) {
                    h->key_found = 1;
                    h->val_b = (size_t)(eq - buf) + 1;
                    h->val_e = e;
                    trim(buf, &h->val_b, &h->val_e);
                    return;
                }
            }
            h->sec_end = next;
        }
        p = next;
    }
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    const char *v = def ? def : "";
    size_t n = strlen(v), len = 0;
    char *buf = NULL, *path;
    int fd;
    hit_t h;
    if (!ret || size <= 0)
        return 0;
    path = unix_path(file ? file : "");
    fd = open(path, O_RDONLY);
    if (fd >= 0) {
        flock(fd, LOCK_SH);
        buf = read_all(fd, &len);
        flock(fd, LOCK_UN);
        close(fd);
    }
    if (buf && section && key) {
        find(buf, len, section, key, &h);
        if (h.key_found) {
            v = buf + h.val_b;
            n = h.val_e - h.val_b;
            if (n >= 2 && (v[0] == '"' || v[0] == '\'') && v[n - 1] == v[0]) {
                v++;
                n -= 2;
            }
        }
    }
    if (n > (size_t)size - 1)
        n = size - 1;
    memcpy(ret, v, n);
    ret[n] = 0;
    free(buf);
    free(path);
    return (int)n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
    size_t len = 0, pos, cut, vlen, out_len = 0;
    char *buf, *path, *out;
    const char *eol;
    int fd;
    hit_t h;
    if (!section || !key || !val || !file)
        return 0;
    path = unix_path(file);
    fd = open(path, O_RDWR | O_CREAT, 0644);
    free(path);
    if (fd < 0)
        return 0;
    flock(fd, LOCK_EX);
    buf = read_all(fd, &len);
    eol = (len == 0 || memmem(buf, len, "\r\n", 2)) ? "\r\n" : "\n";
    find(buf, len, section, key, &h);
    vlen = strlen(val);
    out = malloc(len + strlen(section) + strlen(key) + vlen + 16);
    if (h.key_found) {
        /* 只替换值，行的其余部分不变 */
        pos = h.val_b;
        cut = h.val_e;
    } else {
        pos = cut = h.sec_found ? h.sec_end : len;
    }
    memcpy(out, buf, pos);
    out_len = pos;
    if (!h.key_found) {
        if (pos > 0 && buf[pos - 1] != '\n')
            out_len += strlen(strcpy(out + out_len, eol));
        if (!h.sec_found) {
            out_len += strlen(strcpy(out + out_len, "["));
            out_len += strlen(strcpy(out + out_len, section));
            out_len += strlen(strcpy(out + out_len, "]"));
            out_len += strlen(strcpy(out + out_len, eol));
        }
        out_len += strlen(strcpy(out + out_len, key));
        out_len += strlen(strcpy(out + out_len, "="));
    }
    memcpy(out + out_len, val, vlen);
    out_len += vlen;
    if (!h.key_found)
        out_len += strlen(strcpy(out + out_len, eol));
    memcpy(out + out_len, buf + cut, len - cut);
    out_len += len - cut;
    pwrite(fd, out, out_len, 0);
    ftruncate(fd, out_len);
    flock(fd, LOCK_UN);
    close(fd);
    free(buf);
    free(out);
    return 1;
}
