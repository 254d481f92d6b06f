/* Stand-in for the native recovery engine DspchConnector, which reads Exchange EDB/PST/OST files and
 * cannot be had here. It exports the same 21 functions but works on a plain folder tree: the folder
 * named at init is the "database", its folders are nodes, its regular files are items (name, size,
 * modified time) and a file's text is its data. It answers init, tree root, layers, counts, item lists,
 * node and item data, search (name or text holds the query), recover (copies the chosen files and
 * folders to a target folder) and cancel, all through the client's callback. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdatomic.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef int BOOL;
typedef uint16_t wch; /* UTF-16 code unit */
typedef uint8_t (*query_cb)(uint32_t cmd, void *lParam, void *hParam);

/* ---- structures shared with the client (LayoutKind.Sequential, natural alignment) ---- */

typedef struct { uint64_t id, root_id, sub_id; uint32_t type; } mBaseID;
typedef struct { uint64_t id, root_id, sub_id; uint32_t type; uint64_t color; mBaseID parent; } mObjID;
typedef struct {
    uint64_t id, root_id, sub_id; uint32_t type; mBaseID parent;
    int32_t type_view, data_state; const wch *alias;
} mObjectInfo;
typedef struct {
    mObjectInfo description; const wch *name; int32_t specific_names_size; void *specific_names;
    uint32_t type; int32_t icon_id, list_mode; uint8_t count_type; int32_t objectsCount, search_id;
} mNodeInfo;
typedef struct { mNodeInfo *nodes; int32_t count; } mNodesInfo;
typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    int32_t m_icon; const wch *m_text; int32_t m_type; FILETIME m_time; int32_t m_digit;
    void *m_columnMask; int32_t m_columnMaskCount; const wch *m_name;
} mField;
typedef struct { mObjectInfo description; mField *data; int32_t dataCount; const wch *name; } mItemInfo;
typedef struct { int32_t ficon; const wch *fname; uint64_t fsize; void *fbody; uint8_t atype; } mFileInfo;
typedef struct {
    void *Columns; int32_t ColumnsCount; void *Data; void *DataColCount; int32_t DataRowCount;
} mTable;
typedef struct { mFileInfo m_data; void *m_file; int32_t m_fileCount; mTable m_table; int32_t m_type; } mData;
typedef struct { mData *m_views; int32_t m_viewsCount; mObjectInfo description; } mDataInfo;
typedef struct {
    void *data; int32_t size; const wch *fname; /* BSTR */
    uint8_t inContainer, openExisting, licenseVersion, silentMode, fullScan;
    const wch *tempdir; /* BSTR */ void *addParams; int32_t addParamsSize;
} mInit;
typedef struct { uint8_t stopRecover, stopParse; } mCancel;
typedef struct { const wch *description; int32_t code, type; } mNotify;
typedef struct { const wch *action; uint8_t percent; uint32_t type, k; } mProgress;
typedef struct {
    const wch *fname; mObjID *items; int32_t itemsCount; void *additional; int32_t ad_size;
    mObjID *excludeItems; int32_t excludeItemsCount;
} mRecover;
typedef struct { const wch *field_name, *find_string; } mFindField;
typedef struct {
    mFindField *findFields; int32_t findFieldsCount; mObjID *findIn; int32_t findInCount;
    uint8_t dateOrder, findWholeWords;
} mFindQuery;
typedef struct {
    uint64_t id, root_id, sub_id; uint32_t type; uint64_t color; mBaseID parent;
    int32_t type_view, data_state; const wch *alias; uint64_t message_index;
} mSearchResult;
typedef struct {
    uint8_t openPartition, openFile, savePartition, saveFile;
    uint8_t cancelOpenPart, cancelOpenFile, cancelSavePart, cancelSaveFile;
} mProducFeature;

_Static_assert(sizeof(mBaseID) == 32, "mBaseID");
_Static_assert(sizeof(mObjID) == 72, "mObjID");
_Static_assert(sizeof(mObjectInfo) == 80, "mObjectInfo");
_Static_assert(sizeof(mNodeInfo) == 128 && offsetof(mNodeInfo, objectsCount) == 120, "mNodeInfo");
_Static_assert(sizeof(mField) == 56 && offsetof(mField, m_time) == 20, "mField");
_Static_assert(sizeof(mItemInfo) == 104, "mItemInfo");
_Static_assert(sizeof(mFileInfo) == 40, "mFileInfo");
_Static_assert(sizeof(mData) == 104 && offsetof(mData, m_type) == 96, "mData");
_Static_assert(sizeof(mDataInfo) == 96, "mDataInfo");
_Static_assert(sizeof(mInit) == 56 && offsetof(mInit, tempdir) == 32, "mInit");
_Static_assert(sizeof(mProgress) == 24 && offsetof(mProgress, type) == 12, "mProgress");
_Static_assert(sizeof(mRecover) == 56, "mRecover");
_Static_assert(sizeof(mFindQuery) == 32, "mFindQuery");
_Static_assert(sizeof(mSearchResult) == 96, "mSearchResult");
_Static_assert(sizeof(mProducFeature) == 8, "mProducFeature");

enum {
    CMD_INIT = 1, CMD_CANCEL = 3, CMD_SETFILTER = 5, CMD_ROOTLAYER = 16, CMD_SUBLAYER = 17,
    CMD_SUBCNT = 18, CMD_RECOVER = 19, CMD_ITEMS = 20, CMD_ITEMSCNT = 21, CMD_DATANODE = 22,
    CMD_DATAITEM = 23, CMD_ITEM = 25, CMD_SEARCHITEM = 26, CMD_TREEROOT = 33, CMD_STARTSEARCH = 35,
    CMD_ENDSEARCH = 36, CMD_NODES = 47, CMD_PROGRESS = 64, CMD_NOTIFY = 66
};
enum { TYPE_ROOT = 0, TYPE_FOLDER = 2, TYPE_FILE = 0x10 };
enum { ICON_DATABASE = 6, ICON_FOLDER = 7 };
enum { FIELD_TEXT = 1, FIELD_TIME = 8, FIELD_DIGIT = 0x10 };
enum { VIEW_TEXT = 8, VIEW_FILE = 32 };
enum { NOTIFY_ERROR = 1, NOTIFY_WARNING = 2, CODE_NODATA = 6, CODE_FILELOST = 16 };

/* ---- state ---- */

typedef struct {
    char *path, *name8;  /* UTF-8 full path and name */
    wch *name;           /* UTF-16 name */
    int parent, dir;     /* index of the containing folder (-1 for the root); folder or file */
    uint64_t size, time; /* file size; modified time as FILETIME ticks */
    int ndirs, nfiles;   /* direct children */
} Obj;                   /* the object with index i has id i + 1 */

static pthread_mutex_t g_mx;
static pthread_once_t g_once = PTHREAD_ONCE_INIT;
static query_cb g_cb;
static char *g_name;
static int g_connected, g_log;
static void *g_read_fn, *g_length_fn;
static atomic_int g_stop_recover, g_stop_parse;
static _Atomic uint64_t g_filter;
static Obj *g_obj;
static int g_n, g_cap;
static mSearchResult *g_res;
static int g_nres, g_pos, g_looked;

static void mx_init(void)
{
    pthread_mutexattr_t a;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&g_mx, &a);
    pthread_mutexattr_destroy(&a);
}
static void lock(void) { pthread_once(&g_once, mx_init); pthread_mutex_lock(&g_mx); }
static void unlock(void) { pthread_mutex_unlock(&g_mx); }

/* ---- strings ---- */

static size_t wlen(const wch *s)
{
    size_t n = 0;
    if (s) while (s[n]) n++;
    return n;
}

/* UTF-16 (NUL-terminated, NULL reads as "") to a new UTF-8 string; lone surrogates become U+FFFD. */
static char *to8(const wch *s)
{
    size_t n = wlen(s), o = 0;
    char *r = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = (char)(0xC0 | c >> 6); r[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            r[o++] = (char)(0xE0 | c >> 12); r[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            r[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            r[o++] = (char)(0xF0 | c >> 18); r[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            r[o++] = (char)(0x80 | (c >> 6 & 0x3F)); r[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    r[o] = 0;
    return r;
}

/* n bytes of UTF-8 to a new NUL-terminated UTF-16 string (*len = units); bad bytes become U+FFFD. */
static wch *to16n(const char *s, size_t n, size_t *len)
{
    const unsigned char *p = (const unsigned char *)s;
    wch *r = malloc((n + 1) * sizeof *r);
    size_t i = 0, o = 0;
    while (i < n) {
        uint32_t c = p[i], need = c < 0x80 ? 0 : c >= 0xC2 && c < 0xE0 ? 1 : c >= 0xE0 && c < 0xF0 ? 2
                                 : c >= 0xF0 && c < 0xF5 ? 3 : 4;
        size_t k = 1;
        if (need == 4) c = 0xFFFD;
        else if (need) {
            c &= 0x3Fu >> need;
            for (; k <= need && i + k < n && (p[i + k] & 0xC0) == 0x80; k++) c = c << 6 | (p[i + k] & 0x3F);
            if (k <= need || (need == 2 && (c < 0x800 || (c >= 0xD800 && c < 0xE000)))
                || (need == 3 && (c < 0x10000 || c > 0x10FFFF)))
                c = 0xFFFD;
        }
        i += k;
        if (c >= 0x10000) {
            r[o++] = (wch)(0xD800 + ((c - 0x10000) >> 10));
            r[o++] = (wch)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else
            r[o++] = (wch)c;
    }
    r[o] = 0;
    if (len) *len = o;
    return r;
}

static wch *to16(const char *s) { return to16n(s, strlen(s), NULL); }

__attribute__((format(printf, 1, 2))) static wch *to16f(const char *fmt, ...)
{
    char *s;
    va_list ap;
    va_start(ap, fmt);
    if (vasprintf(&s, fmt, ap) < 0) s = NULL;
    va_end(ap);
    wch *w = to16(s ? s : "");
    free(s);
    return w;
}

static int wequal(const wch *w, const char *ascii)
{
    size_t i = 0;
    for (; w && w[i] && ascii[i]; i++)
        if (w[i] != (unsigned char)ascii[i]) return 0;
    return w && !w[i] && !ascii[i];
}

static char *join(const char *dir, const char *name)
{
    size_t n = strlen(dir);
    char *r = malloc(n + strlen(name) + 2);
    sprintf(r, n && dir[n - 1] == '/' ? "%s%s" : "%s/%s", dir, name);
    return r;
}

/* ---- the callback ---- */

static void answer(uint32_t cmd, void *l, void *h)
{
    if (g_cb) g_cb(cmd, l, h);
}

static void notify(int code, int type, const char *fmt, const char *arg)
{
    mNotify n = { to16f(fmt, arg), code, type };
    answer(CMD_NOTIFY, &n, NULL);
    free((void *)n.description);
}

/* ---- the tree ---- */

static void tree_free(void)
{
    for (int i = 0; i < g_n; i++) {
        free(g_obj[i].path); free(g_obj[i].name8); free(g_obj[i].name);
    }
    free(g_obj);
    g_obj = NULL;
    g_n = g_cap = 0;
}

static int add_obj(const char *path, const char *name, int parent, const struct stat *st)
{
    if (g_n == g_cap) {
        g_cap = g_cap ? g_cap * 2 : 64;
        g_obj = realloc(g_obj, (size_t)g_cap * sizeof *g_obj);
    }
    Obj *o = &g_obj[g_n];
    memset(o, 0, sizeof *o);
    o->path = strdup(path);
    o->name8 = strdup(name);
    o->name = to16(name);
    o->parent = parent;
    o->dir = S_ISDIR(st->st_mode);
    o->size = o->dir ? 0 : (uint64_t)st->st_size;
    o->time = (uint64_t)(((int64_t)st->st_mtim.tv_sec + 11644473600LL) * 10000000LL + st->st_mtim.tv_nsec / 100);
    if (parent >= 0) {
        if (o->dir) g_obj[parent].ndirs++;
        else g_obj[parent].nfiles++;
    }
    return g_n++;
}

static int cmp_name(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

/* Depth-first, entries sorted by name; only folders and regular files (symbolic links are not followed). */
static void scan(int idx)
{
    DIR *d = opendir(g_obj[idx].path);
    if (!d) return;
    char **names = NULL;
    size_t n = 0, cap = 0;
    struct dirent *e;
    while ((e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        if (n == cap) names = realloc(names, (cap = cap ? cap * 2 : 16) * sizeof *names);
        names[n++] = strdup(e->d_name);
    }
    closedir(d);
    if (n) qsort(names, n, sizeof *names, cmp_name);
    for (size_t i = 0; i < n; i++) {
        char *p = join(g_obj[idx].path, names[i]);
        struct stat st;
        if (lstat(p, &st) == 0 && (S_ISDIR(st.st_mode) || S_ISREG(st.st_mode))) {
            int k = add_obj(p, names[i], idx, &st);
            if (g_obj[k].dir) scan(k);
        }
        free(p);
        free(names[i]);
    }
    free(names);
}

static int lookup(const mObjID *o)
{
    return o && o->id >= 1 && o->id <= (uint64_t)g_n ? (int)(o->id - 1) : -1;
}

static mBaseID base_of(int i)
{
    mBaseID b = { 0 };
    if (i >= 0) {
        b.id = (uint64_t)i + 1;
        b.root_id = 1;
        b.type = i == 0 ? TYPE_ROOT : g_obj[i].dir ? TYPE_FOLDER : TYPE_FILE;
    }
    return b;
}

static mObjID objid_of(int i)
{
    mBaseID b = base_of(i);
    mObjID o = { b.id, b.root_id, b.sub_id, b.type, 0, base_of(g_obj[i].parent) };
    return o;
}

static mObjectInfo desc_of(int i)
{
    mBaseID b = base_of(i);
    mObjectInfo d = { b.id, b.root_id, b.sub_id, b.type, base_of(g_obj[i].parent), 0, 1, NULL };
    if (i == 0) d.alias = g_obj[0].name;
    return d;
}

static mNodeInfo node_of(int i)
{
    mNodeInfo n;
    memset(&n, 0, sizeof n);
    n.description = desc_of(i);
    n.name = g_obj[i].name;
    n.type = n.description.type;
    n.icon_id = i == 0 ? ICON_DATABASE : ICON_FOLDER;
    n.objectsCount = g_obj[i].nfiles;
    return n;
}

/* An item and its three fields (Name, Size, Modified); f must hold 3 fields. */
static void item_of(int i, mItemInfo *it, mField *f)
{
    const Obj *o = &g_obj[i];
    memset(it, 0, sizeof *it);
    memset(f, 0, 3 * sizeof *f);
    f[0].m_name = (const wch *)u"Name"; f[0].m_type = FIELD_TEXT; f[0].m_text = o->name;
    f[1].m_name = (const wch *)u"Size"; f[1].m_type = FIELD_DIGIT;
    f[1].m_digit = o->size > INT32_MAX ? INT32_MAX : (int32_t)o->size;
    f[2].m_name = (const wch *)u"Modified"; f[2].m_type = FIELD_TIME;
    f[2].m_time.low = (uint32_t)o->time; f[2].m_time.high = (uint32_t)(o->time >> 32);
    it->description = desc_of(i);
    it->data = f;
    it->dataCount = 3;
    it->name = o->name;
}

/* The whole file in a new buffer (NUL-terminated), or NULL. */
static char *read_file(const char *path, size_t *len)
{
    int fd = open(path, O_RDONLY);
    struct stat st;
    if (fd < 0) return NULL;
    if (fstat(fd, &st)) { close(fd); return NULL; }
    size_t cap = (size_t)st.st_size, n = 0;
    char *b = malloc(cap + 1);
    ssize_t r;
    while (n < cap && (r = read(fd, b + n, cap - n)) > 0) n += (size_t)r;
    close(fd);
    b[n] = 0;
    *len = n;
    return b;
}

/* 0 done, 1 cannot read the source, 2 cannot write the target. */
static int copy_file(const char *from, const char *to)
{
    char buf[65536];
    int in = open(from, O_RDONLY), out, rc = 0;
    ssize_t r;
    if (in < 0) return 1;
    if ((out = open(to, O_WRONLY | O_CREAT | O_TRUNC, 0644)) < 0) { close(in); return 2; }
    while (!rc && (r = read(in, buf, sizeof buf)) != 0) {
        if (r < 0) { rc = 1; break; }
        for (ssize_t w = 0, k; w < r; w += k)
            if ((k = write(out, buf + w, (size_t)(r - w))) <= 0) { rc = 2; break; }
    }
    if (close(out) && !rc) rc = 2;
    close(in);
    return rc;
}

static int mkdirs(const char *path)
{
    struct stat st;
    if (!*path) return -1;
    char *p = strdup(path);
    for (char *s = p + 1;; s++) {
        if (*s && *s != '/') continue;
        char c = *s;
        *s = 0;
        if (mkdir(p, 0755) && errno != EEXIST) break;
        if (!(*s = c)) break;
    }
    free(p);
    return stat(path, &st) || !S_ISDIR(st.st_mode) ? -1 : 0;
}

/* ---- commands ---- */

static void search_free(void)
{
    free(g_res);
    g_res = NULL;
    g_nres = g_pos = 0;
}

static void cmd_init(const mInit *in)
{
    struct stat st;
    DIR *d = NULL;
    char *path = to8(in ? in->fname : NULL);
    search_free();
    tree_free();
    if (!*path || stat(path, &st) || !S_ISDIR(st.st_mode) || !(d = opendir(path))) {
        notify(CODE_FILELOST, NOTIFY_ERROR, "Cannot open %s", path);
        free(path);
        return;
    }
    closedir(d);
    char *full = realpath(path, NULL), *slash;
    if (!full) full = strdup(path);
    slash = strrchr(full, '/');
    add_obj(full, slash && slash[1] ? slash + 1 : full, -1, &st);
    scan(0);
    free(full);
    free(path);
    atomic_store(&g_stop_recover, 0);
    atomic_store(&g_stop_parse, 0);
    answer(CMD_INIT, NULL, NULL);
}

static void cmd_tree_root(void)
{
    if (!g_n) { answer(CMD_TREEROOT, NULL, NULL); return; }
    mNodeInfo n = node_of(0);
    wch *path = to16(g_obj[0].path);
    answer(CMD_TREEROOT, &n, path);
    free(path);
}

static void cmd_root_layer(void)
{
    mNodeInfo n;
    mNodesInfo ns = { NULL, 0 };
    if (g_n) { n = node_of(0); ns.nodes = &n; ns.count = 1; }
    answer(CMD_NODES, &ns, NULL);
    answer(CMD_ROOTLAYER, NULL, NULL);
}

static void cmd_sub_layer(mObjID *p)
{
    int i = lookup(p), k = 0;
    mNodesInfo ns = { NULL, 0 };
    if (i >= 0) {
        ns.nodes = calloc((size_t)g_obj[i].ndirs + 1, sizeof *ns.nodes);
        for (int j = i + 1; j < g_n; j++)
            if (g_obj[j].parent == i && g_obj[j].dir) ns.nodes[k++] = node_of(j);
        ns.count = k;
    }
    answer(CMD_NODES, &ns, NULL);
    free(ns.nodes);
    mObjID o = i >= 0 ? objid_of(i) : (p ? *p : (mObjID){ 0 });
    answer(CMD_SUBLAYER, &o, NULL);
}

static void cmd_count(uint32_t cmd, mObjID *p)
{
    int i = lookup(p);
    int32_t n = i < 0 ? 0 : cmd == CMD_SUBCNT ? g_obj[i].ndirs : g_obj[i].nfiles;
    mObjID o = i >= 0 ? objid_of(i) : (p ? *p : (mObjID){ 0 });
    answer(cmd, &o, &n);
}

static void cmd_items(mObjID *p)
{
    int i = lookup(p);
    mItemInfo it;
    mField f[3];
    for (int j = i + 1; i >= 0 && j < g_n; j++)
        if (g_obj[j].parent == i && !g_obj[j].dir) {
            item_of(j, &it, f);
            answer(CMD_ITEM, &it, NULL);
        }
    mObjID o = i >= 0 ? objid_of(i) : (p ? *p : (mObjID){ 0 });
    answer(CMD_ITEMS, &o, NULL);
}

/* 22 and 23: a folder gets one text view, a file a text view and a file view. */
static void cmd_data(uint32_t cmd, mObjID *p)
{
    int i = lookup(p);
    if (i < 0) { answer(cmd, p, NULL); return; }
    const Obj *o = &g_obj[i];
    mObjID id = objid_of(i);
    mData v[2];
    mDataInfo di = { v, 1, desc_of(i) };
    size_t n, len = 0;
    wch *text;
    char *raw = NULL;
    memset(v, 0, sizeof v);
    if (o->dir) {
        text = to16f("%s: %d folders, %d items", o->name8, o->ndirs, o->nfiles);
        n = wlen(text);
    } else {
        if (!(raw = read_file(o->path, &len))) raw = calloc(1, 1);
        text = to16n(raw, len, &n);
        v[1].m_type = VIEW_FILE;
        v[1].m_data.fname = o->name;
        v[1].m_data.fbody = raw;
        v[1].m_data.fsize = len;
        di.m_viewsCount = 2;
    }
    v[0].m_type = VIEW_TEXT;
    v[0].m_data.fname = o->name;
    v[0].m_data.fbody = text;
    v[0].m_data.fsize = n * sizeof(wch);
    answer(cmd, &id, &di);
    free(text);
    free(raw);
}

static void cmd_search_item(mObjID *p)
{
    int i = lookup(p);
    mItemInfo it;
    mField f[3];
    if (i < 0) { answer(CMD_SEARCHITEM, NULL, NULL); return; }
    item_of(i, &it, f);
    answer(CMD_SEARCHITEM, &it, NULL);
}

typedef struct { int obj; char *dest; } Job;          /* a folder to create or a file to copy */
typedef struct { Job *v; int n, cap, files; } Plan;

static int excluded(const mRecover *r, int i)
{
    for (int k = 0; r->excludeItems && k < r->excludeItemsCount; k++)
        if (r->excludeItems[k].id == (uint64_t)i + 1) return 1;
    return 0;
}

static void plan(Plan *pl, const mRecover *r, int i, const char *dir)
{
    char *dest = join(dir, g_obj[i].name8);
    if (pl->n == pl->cap) pl->v = realloc(pl->v, (size_t)(pl->cap = pl->cap ? pl->cap * 2 : 16) * sizeof *pl->v);
    pl->v[pl->n++] = (Job){ i, dest };
    if (!g_obj[i].dir) { pl->files++; return; }
    for (int j = i + 1; j < g_n; j++)
        if (g_obj[j].parent == i && !excluded(r, j)) plan(pl, r, j, dest);
}

static void cmd_recover(const mRecover *r)
{
    Plan pl = { NULL, 0, 0, 0 };
    int known = 0, done = 0;
    char *target = to8(r ? r->fname : NULL);
    atomic_store(&g_stop_recover, 0);
    for (int k = 0; r && r->items && k < r->itemsCount; k++) {
        int i = lookup(&r->items[k]);
        if (i < 0 || excluded(r, i)) continue;
        known++;
        plan(&pl, r, i, target);
    }
    if (!known)
        notify(CODE_NODATA, NOTIFY_WARNING, "No data to recover", NULL);
    else if (mkdirs(target))
        notify(0, NOTIFY_ERROR, "Cannot write %s", target);
    else
        for (int k = 0; k < pl.n; k++) {
            const Obj *o = &g_obj[pl.v[k].obj];
            if (o->dir) {
                if (mkdirs(pl.v[k].dest)) { notify(0, NOTIFY_ERROR, "Cannot write %s", pl.v[k].dest); break; }
                continue;
            }
            if (atomic_load(&g_stop_recover)) break;
            int rc = copy_file(o->path, pl.v[k].dest);
            if (rc == 1) { notify(0, NOTIFY_ERROR, "Cannot read %s", o->path); break; }
            if (rc == 2) { notify(0, NOTIFY_ERROR, "Cannot write %s", pl.v[k].dest); break; }
            done++;
            mProgress pr = { to16f("Recovered %s", o->name8), (uint8_t)(done * 100 / pl.files), 0, 0 };
            answer(CMD_PROGRESS, &pr, NULL);
            free((void *)pr.action);
        }
    for (int k = 0; k < pl.n; k++) free(pl.v[k].dest);
    free(pl.v);
    free(target);
    answer(CMD_RECOVER, NULL, NULL);
}

static const char *cmd_name(uint32_t cmd)
{
    static const char *const names[] = {
        [CMD_INIT] = "Init", [CMD_CANCEL] = "Cancel", [CMD_SETFILTER] = "SetFilter", [CMD_ROOTLAYER] = "GetRootLayer",
        [CMD_SUBLAYER] = "GetSubLayer", [CMD_SUBCNT] = "GetSubCnt", [CMD_RECOVER] = "Recover", [CMD_ITEMS] = "GetItems",
        [CMD_ITEMSCNT] = "GetItemsCnt", [CMD_DATANODE] = "GetDataNode", [CMD_DATAITEM] = "GetDataItem",
        [CMD_SEARCHITEM] = "GetSearchItem", [CMD_TREEROOT] = "GetTreeRoot", [CMD_STARTSEARCH] = "StartSearch",
        [CMD_ENDSEARCH] = "EndSearch"
    };
    return cmd < sizeof names / sizeof *names ? names[cmd] : NULL;
}

/* ---- exports ---- */

/* Named like the C runtime's own _init: the library is linked without the start files (see the project). */
EXPORT void _init(const wch *dspchName, query_cb cb)
{
    lock();
    free(g_name);
    g_name = to8(dspchName);
    g_cb = cb;
    unlock();
}

EXPORT void _free(void)
{
    lock();
    search_free();
    tree_free();
    free(g_name);
    g_name = NULL;
    g_cb = NULL;
    g_connected = 0;
    unlock();
}

EXPORT BOOL _connect(void) { g_connected = 1; return 1; }
EXPORT BOOL _disconnect(void) { g_connected = 0; return 1; }

EXPORT void _post(uint32_t cmd, void *param)
{
    const char *name = cmd_name(cmd);
    if (g_log) fprintf(stderr, "DspchConnector: command %u %s\n", cmd, name ? name : "ignored");
    if (cmd == CMD_CANCEL) { /* no lock: answered even while a recover runs */
        mCancel c = { 0, 0 };
        if (param) c = *(const mCancel *)param;
        atomic_store(&g_stop_recover, c.stopRecover);
        atomic_store(&g_stop_parse, c.stopParse);
        answer(CMD_CANCEL, &c, NULL);
        return;
    }
    if (cmd == CMD_SETFILTER) {
        if (param) atomic_store(&g_filter, *(const uint64_t *)param);
        return;
    }
    lock();
    switch (cmd) {
    case CMD_INIT: cmd_init(param); break;
    case CMD_TREEROOT: cmd_tree_root(); break;
    case CMD_ROOTLAYER: cmd_root_layer(); break;
    case CMD_SUBLAYER: cmd_sub_layer(param); break;
    case CMD_SUBCNT: case CMD_ITEMSCNT: cmd_count(cmd, param); break;
    case CMD_ITEMS: cmd_items(param); break;
    case CMD_DATANODE: case CMD_DATAITEM: cmd_data(cmd, param); break;
    case CMD_SEARCHITEM: cmd_search_item(param); break;
    case CMD_RECOVER: cmd_recover(param); break;
    case CMD_STARTSEARCH: answer(CMD_STARTSEARCH, NULL, NULL); break;
    case CMD_ENDSEARCH: search_free(); answer(CMD_ENDSEARCH, NULL, NULL); break;
    default: break;
    }
    unlock();
}

EXPORT int _getFileExtensions(void **ext, int size) { (void)ext; (void)size; return 0; }
EXPORT int _getProductCode(void) { return 0; }

EXPORT BOOL _getProductString(const wch *name, wch **value)
{
    if (!value || !wequal(name, "ProductName")) return 0;
    wch *w = to16("DspchConnector stand-in");
    uint32_t bytes = (uint32_t)(wlen(w) * sizeof(wch));
    char *b = malloc(4 + bytes + sizeof(wch)); /* BSTR: byte length, text, NUL */
    memcpy(b, &bytes, 4);
    memcpy(b + 4, w, bytes + sizeof(wch));
    free(w);
    *value = (wch *)(b + 4);
    return 1;
}

EXPORT void _setExternalDataSource(void *readFn, void *lengthFn)
{
    g_read_fn = readFn;
    g_length_fn = lengthFn;
}

EXPORT void _SetLogging(int on) { g_log = on; }

EXPORT int _getIconList(int32_t *icons, int max)
{
    static const int32_t ids[] = { ICON_DATABASE, ICON_FOLDER };
    int n = 0;
    for (; icons && n < max && n < 2; n++) icons[n] = ids[n];
    return n;
}

EXPORT void _getPartitions(void *in, void **out) { (void)in; if (out) *out = NULL; }
EXPORT void _freePartitions(void *table) { (void)table; }
EXPORT int _getDllVersion(void) { return 1; }

EXPORT void _getProducFeatures(mProducFeature **out)
{
    if (!out) return;
    *out = calloc(1, sizeof **out);
    (*out)->openFile = 1;
    (*out)->saveFile = 1;
}

EXPORT void _freeProducFeatures(void *f) { free(f); }
EXPORT void _freeObjectInfo(void *info) { (void)info; }

/* ---- search ---- */

static int lower(int c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }
static int word_char(unsigned char c)
{
    return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c >= 0x80;
}

/* Whether q occurs in the n bytes at h, ASCII case-insensitive, optionally as a whole word. */
static int occurs(const char *h, size_t n, const char *q, int whole)
{
    size_t m = strlen(q);
    for (size_t i = 0; h && i + m <= n; i++) {
        size_t k = 0;
        while (k < m && lower((unsigned char)h[i + k]) == lower((unsigned char)q[k])) k++;
        if (k == m && (!whole || ((i == 0 || !word_char((unsigned char)h[i - 1]))
                                  && (i + m == n || !word_char((unsigned char)h[i + m])))))
            return 1;
    }
    return 0;
}

static int in_scope(int i, const mFindQuery *q)
{
    if (!q->findIn || q->findInCount <= 0) return 1;
    for (int p = g_obj[i].parent; p >= 0; p = g_obj[p].parent)
        for (int k = 0; k < q->findInCount; k++)
            if (q->findIn[k].id == (uint64_t)p + 1) return 1;
    return 0;
}

static int cmp_time(const void *a, const void *b)
{
    int x = *(const int *)a, y = *(const int *)b;
    if (g_obj[x].time != g_obj[y].time) return g_obj[x].time < g_obj[y].time ? -1 : 1;
    return x - y;
}

EXPORT int _doSearch(mFindQuery *q)
{
    lock();
    search_free();
    g_looked = 0;
    int nq = 0, nhit = 0, *hit = NULL;
    char **qs = calloc(q && q->findFields && q->findFieldsCount > 0 ? (size_t)q->findFieldsCount : 1, sizeof *qs);
    for (int k = 0; q && q->findFields && k < q->findFieldsCount; k++)
        if (wlen(q->findFields[k].find_string)) qs[nq++] = to8(q->findFields[k].find_string);
    if (nq && g_n) hit = malloc((size_t)g_n * sizeof *hit);
    for (int i = 1; hit && i < g_n; i++) {
        const Obj *o = &g_obj[i];
        if (o->dir || !in_scope(i, q)) continue;
        g_looked++;
        char *body = NULL;
        size_t len = 0;
        int ok = 1, loaded = 0;
        for (int k = 0; ok && k < nq; k++) {
            if (occurs(o->name8, strlen(o->name8), qs[k], q->findWholeWords)) continue;
            if (!loaded) { body = read_file(o->path, &len); loaded = 1; }
            ok = occurs(body, len, qs[k], q->findWholeWords);
        }
        free(body);
        if (ok) hit[nhit++] = i;
    }
    if (nhit && q->dateOrder) qsort(hit, (size_t)nhit, sizeof *hit, cmp_time);
    if (nhit) g_res = calloc((size_t)nhit, sizeof *g_res);
    for (int k = 0; k < nhit; k++) {
        mObjectInfo d = desc_of(hit[k]);
        g_res[k] = (mSearchResult){ d.id, d.root_id, d.sub_id, d.type, 0, d.parent,
                                    d.type_view, d.data_state, d.alias, (uint64_t)k + 1 };
    }
    g_nres = nhit;
    for (int k = 0; k < nq; k++) free(qs[k]);
    free(qs);
    free(hit);
    unlock();
    return nhit;
}

EXPORT BOOL _getNextSearchValueEx(mSearchResult **out)
{
    lock();
    mSearchResult *r = g_res && g_pos < g_nres ? &g_res[g_pos++] : NULL;
    if (out) *out = r;
    unlock();
    return r != NULL;
}

EXPORT void _freeSearchResult(void *any)
{
    (void)any;
    lock();
    search_free();
    unlock();
}

EXPORT int _getIndexedMessagesCountForCurrentSearch(void)
{
    lock();
    int n = g_looked;
    unlock();
    return n;
}
