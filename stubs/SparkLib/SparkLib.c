/*
 * SparkLib.c - a stand-in for the native SparkLib.dll and the Spark-130-F fiscal register behind
 * it, built as libSparkLib.so for the tests and the start program. It is not a device driver: no
 * device, port or network is touched. One register lives in this process's memory and answers
 * the XML commands that the plugin's jobs send through its SparkService, from its own state and
 * the command's input, in the shape the plugin's *Result classes read (src/SparkCommands). Any
 * other command is answered RC 0x63 (unknown command).
 *
 * Calls (cdecl, UTF-8 strings, answer written NUL-terminated into the caller's buffer, whose
 * capacity comes in *responseLength and whose used length goes back there):
 *   int initialize_id(int id, int port, char *response, int *responseLength);
 *   int request_id(int id, const char *command, int code, char *response, int *responseLength);
 * Both return 0 on success. Every answer carries RC, KKTRC and FNRC (always "0x0"). A command the
 * register's state does not allow is answered with the RC that src/ReturnCode.cs names for it;
 * printer sensor faults come in KKTRC (500 paper out, 501 cover open, 506 paper near end), as the
 * plugin reads them. All money is in pennies, as the plugin sends it and reads it (FromPennies).
 *
 * Environment, read at each initialize_id:
 *   SPARK_STUB_PORT            the port the register answers on (default 8800, the plugin's default
 *                              SparkServicePort); initialize_id on any other port returns 1 and a
 *                              message, so the plugin fails to start the device.
 *   SPARK_STUB_PAPER           1 paper present (default), 0 paper out: printing fails with KKTRC 500
 *                              and GetPrnSt reports 500.
 *   SPARK_STUB_PAPER_NEAR_END  1 paper near its end: printing works but answers KKTRC 506, and
 *                              GetPrnSt reports 506 (default 0).
 *   SPARK_STUB_COVER           1 cover open: printing fails with KKTRC 501 and GetPrnSt reports 501
 *                              (default 0). Cover open wins over paper out, which wins over near end.
 *   SPARK_STUB_CLOCK_LAG_MIN   N: the register's clock is set N minutes behind the machine's clock
 *                              (unset: the clock keeps its offset; it starts at the machine's time).
 *   SPARK_STUB_OFD             1 the OFD is reachable (default): queued documents are sent and
 *                              confirmed after each GetOFDSt report; 0 unreachable: they stay queued.
 *   SPARK_STUB_TAX_SYSTEMS     the registered taxation systems as the P1062 bit mask (default 1,
 *                              bit n = taxation system id n of SCh p1055).
 *   SPARK_STUB_PRINT_FAULTS    N: the next N prints fail for a passing fault with KKTRC 502 (printer
 *                              offline) that the sensors don't show; the document waits (default 0).
 * The register's state lasts as long as the process, across initialize_id calls.
 * A malformed value makes initialize_id fail with a message naming the variable.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libSparkLib.so SparkLib.c
 */
#define _GNU_SOURCE /* tm_gmtoff */
#include <ctype.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* ---------------------------------------------------------------------------------------------
 * Return codes used (values from src/ReturnCode.cs and src/KktReturnCode.cs)
 * ------------------------------------------------------------------------------------------- */
enum {
    RC_NO_MEMORY = 0x02,        /* not enough memory */
    RC_SHIFT_OPEN = 0x14,       /* shift is open */
    RC_SHIFT_CLOSED = 0x15,     /* shift is closed */
    RC_DOC_OPEN = 0x16,         /* a document is open */
    RC_RECEIPT_NOT_OPEN = 0x21, /* receipt not open */
    RC_NO_OPEN_DOC = 0x25,      /* no unclosed document */
    RC_SHIFT_EXPIRED = 0x26,    /* shift longer than 24 hours */
    RC_CORR_NOT_OPEN = 0x27,    /* correction receipt not open */
    RC_EMPTY_RECEIPT = 0x2A,    /* receipt without items */
    RC_WRONG_STAGE = 0x2B,      /* receipt stage does not fit the operation */
    RC_FD_NUMBER = 0x3B,        /* wrong fiscal document number */
    RC_MISSING_PARAM = 0x61,    /* required parameter missing */
    RC_UNKNOWN_COMMAND = 0x63,  /* bad format or unknown command */
    RC_TAX_SYSTEM = 0x6B,       /* taxation system not registered */
    RC_P1054 = 0x6C,            /* settlement sign */
    RC_P1214 = 0x6D,            /* payment method */
    RC_P1212 = 0x6E,            /* payment object */
    RC_ITEM_NAME = 0x6F,        /* item name */
    RC_ITEM_UNIT = 0x70,        /* item measure unit */
    RC_ITEM_QUANTITY = 0x72,    /* item quantity */
    RC_ITEM_PRICE = 0x73,       /* item price */
    RC_ITEM_COST = 0x74,        /* item cost */
    RC_ITEM_VAT = 0x75,         /* item VAT rate */
    RC_UNDERPAID = 0x79,        /* receipt total exceeds the payments */
    RC_NONCASH_OVER = 0x7B,     /* payment kinds exceed the allowed value */
    RC_NO_CASHIER = 0x7E,       /* cashier not set */
    RC_ROUND_OVER = 0x8E,       /* rounding over 99 kopecks */
    RC_ROUND_RUBLES = 0x8F,     /* rounding changes the rubles */
    RC_BAD_PARAM = 0xC8,        /* bad operation parameter */
    RC_BAD_DATETIME = 0xCC,     /* bad date/time parameter */
    RC_BAD_INN = 0xCD,          /* bad taxpayer id parameter */
    RC_TOO_LONG = 0xCF,         /* string too long */
    RC_BAD_DATA = 0xD0,         /* incorrect data */
    RC_MARK_SEQUENCE = 0x1C3,   /* marked goods commands out of order */
    RC_MARK_UNCHECKED = 0x1CE,  /* tag 2007 holds a code not checked before */
    RC_CLOCK_BACK = 0x25A,      /* new time earlier than the last fiscal document */
};

enum { KKT_PAPER_OUT = 500, KKT_COVER_OPEN = 501, KKT_OFFLINE = 502, KKT_NEAR_END = 506 };

/* ---------------------------------------------------------------------------------------------
 * The register's fixed identity (serial, FN, registration data, firmware)
 * ------------------------------------------------------------------------------------------- */
#define DEFAULT_PORT 8800
#define KKT_SERIAL "0000000000130001"                /* p1013 */
#define KKT_REG_NUMBER "0000000001300010"            /* p1037 */
#define FN_NUMBER "9999078900130001"                 /* p1041 */
#define USER_NAME "ООО «Тестовая точка»"             /* p1048 */
#define USER_INN "7700000000"                        /* p1018 */
#define SETTLE_ADDRESS "г. Москва, ул. Тестовая, д. 1" /* p1009 */
#define SETTLE_PLACE "Зал"                           /* p1187 */
#define OFD_NAME "ОФД (тестовый)"                    /* p1046 */
#define OFD_INN "7722000000"                         /* p1017 */
#define SENDER_EMAIL "kkt@example.com"               /* p1117 */
#define FNS_SITE "www.nalog.gov.ru"                  /* p1060 */
#define FFD_CODE "4"                                 /* FFD 1.2: p1189, p1190, p1209 */
#define FW_VERSION "1.0-stand-in"
#define DEVICE_ID "SparkLib stand-in"

/* The shift counters' TAX element has six attributes; VAT id -> slot, -1 when it has none. The
 * slots follow the plugin's TaxResult comments: p1139 20%, p1140 10%, p1141 0%, p1142 20/120,
 * p1143 10/110, p1183 without VAT. Amounts are the items' sums at that rate. */
static const char *TAX_ATTR[6] = {"p1139", "p1140", "p1141", "p1142", "p1143", "p1183"};
static int tax_slot(int vat)
{
    switch (vat) {
    case 1: return 0;
    case 2: return 1;
    case 5: return 2;
    case 3: return 3;
    case 4: return 4;
    case 6: return 5;
    default: return -1;
    }
}

/* ---------------------------------------------------------------------------------------------
 * State
 * ------------------------------------------------------------------------------------------- */

/* Fiscal document types kept in the archive. */
enum { FT_REG = 1, FT_SHIFT_OPEN, FT_SHIFT_CLOSE, FT_RECEIPT, FT_CORRECTION, FT_CREP };

/* The open document. */
enum { DOC_NONE, DOC_RECEIPT, DOC_CORRECTION, DOC_NONFISCAL };
/* Receipt stages: header text after SCh, items after OCh, trailer after ECh (until CCh). */
enum { ST_HEADER, ST_ITEMS, ST_CLOSING };

/* Counters of one settlement kind (p1054 1 income, 2 refund, 3 buy, 4 buy refund). */
struct totals {
    unsigned count;
    long long gt, cash, card, prepaid, credit, counter; /* GT p1136 p1138 p1218 p1219 p1220 */
    long long tax[6];
};
struct corr_totals { unsigned count; long long total; };

struct fdoc { /* one fiscal document of the archive; FD n is docs[n - 1] */
    int type;
    time_t t;
    long long sum;
    uint32_t fp;
    unsigned check; /* number of the receipt in its shift (0 for reports) */
    unsigned shift;
};

static struct {
    int created;
    long clock_offset; /* seconds added to the machine's clock */
    int paper, near_end, cover, ofd_up, print_faults;
    unsigned p1062;
    int ids[16], nids; /* ids initialized on the port */

    /* shift */
    unsigned shift_no;
    int shift_open;
    time_t shift_opened;
    unsigned shift_docs; /* receipts and corrections of the shift */
    struct totals sh[4];
    struct corr_totals corr[4];
    unsigned corr_count;

    /* fiscal storage totals over the closed shifts */
    struct totals fn[4];
    struct corr_totals fn_corr[4];
    unsigned fn_corr_count;

    /* archive and OFD queue */
    struct fdoc *docs;
    unsigned ndocs, docs_cap;
    unsigned ofd_first_unsent; /* FD of the oldest document the OFD has not confirmed */

    /* open document */
    struct {
        int kind, stage, print;
        unsigned p1054, items;
        long long sum, tax[6], total;
        long long cash, card, prepaid, credit, counter, change;
    } doc;

    /* printing: a closed document whose print failed or is still to come (GetPrnSt PREVIOUS) */
    int pending;
    unsigned pending_fd; /* its FD, 0 for a non-fiscal print */

    /* Setup / RParam section 2 */
    int round, line, cut, qr, tz;

    int cashier_set;

    int drawer_open;

    /* marking code under check: step 1 checked (TestMark/AddItemMark), 2 requested
     * (GetTestReqKM), 3 saved (SaveItemMark); mark_ready: AddItemMarkA done, next AddItem is marked */
    unsigned char km[256];
    size_t km_len;
    int km_step, km_valid, mark_ready;

    char last_cmd[64];
} R;

static pthread_mutex_t LOCK = PTHREAD_MUTEX_INITIALIZER;

/* ---------------------------------------------------------------------------------------------
 * Clock
 * ------------------------------------------------------------------------------------------- */
static time_t reg_now(void) { return time(NULL) + R.clock_offset; }

static void fmt_time(time_t t, const char *fmt, char *buf, size_t cap)
{
    struct tm tm;
    localtime_r(&t, &tm);
    strftime(buf, cap, fmt, &tm);
}
#define DT_FMT "%Y-%m-%dT%H:%M:%S"

/* Parses "yyyy-MM-ddTHH:mm[:ss]" (or a space instead of T) as local time. */
static int parse_dt(const char *s, time_t *out)
{
    struct tm tm;
    int y, mo, d, h, mi, se = 0, n = 0;
    char sep;
    if (sscanf(s, "%4d-%2d-%2d%c%2d:%2d%n", &y, &mo, &d, &sep, &h, &mi, &n) != 6 || (sep != 'T' && sep != ' '))
        return 0;
    if (s[n] == ':') {
        int m = 0;
        if (sscanf(s + n, ":%2d%n", &se, &m) != 1) return 0;
        n += m;
    }
    while (s[n] == ' ') n++;
    if (s[n] != '\0') return 0;
    memset(&tm, 0, sizeof tm);
    tm.tm_year = y - 1900; tm.tm_mon = mo - 1; tm.tm_mday = d;
    tm.tm_hour = h; tm.tm_min = mi; tm.tm_sec = se; tm.tm_isdst = -1;
    *out = mktime(&tm);
    /* mktime normalizes out-of-range fields; a changed field means the input was not a date */
    return *out != (time_t)-1 && tm.tm_year == y - 1900 && tm.tm_mon == mo - 1 && tm.tm_mday == d &&
           tm.tm_hour == h && tm.tm_min == mi && tm.tm_sec == se;
}

/* ---------------------------------------------------------------------------------------------
 * Reading the command: root name, root attributes, elements (searched by name at any depth)
 * ------------------------------------------------------------------------------------------- */
static const char *REQ;       /* the command text */
static char ROOT[64];         /* its root element name, also the answer's root */
static const char *ROOT_ATTRS; /* just after the root name */
static const char *ROOT_END;  /* the '>' that ends the root start tag */

static int is_name_char(char c) { return isalnum((unsigned char)c) || c == '_' || c == '-' || c == '.' || c == ':'; }

/* Returns the '>' ending the tag whose attributes start at p, skipping quoted values. */
static const char *tag_end(const char *p)
{
    char q = 0;
    for (; *p; p++) {
        if (q) { if (*p == q) q = 0; }
        else if (*p == '"' || *p == '\'') q = *p;
        else if (*p == '>') return p;
    }
    return NULL;
}

/* Copies s[0..n) to out (capacity cap, always NUL-terminated) decoding the five named entities
 * and numeric references; an '&' starting none of them is kept as it is (the plugin sends a raw
 * '&' for "&amp;"). */
static void decode(const char *s, size_t n, char *out, size_t cap)
{
    static const struct { const char *e; char c; } ENT[] = {
        {"&lt;", '<'}, {"&gt;", '>'}, {"&quot;", '"'}, {"&apos;", '\''}, {"&amp;", '&'}};
    size_t o = 0, i = 0;
    while (i < n && o + 1 < cap) {
        if (s[i] == '&') {
            size_t k, len = 0;
            char c = 0;
            for (k = 0; k < sizeof ENT / sizeof ENT[0]; k++) {
                size_t el = strlen(ENT[k].e);
                if (i + el <= n && strncmp(s + i, ENT[k].e, el) == 0) { c = ENT[k].c; len = el; break; }
            }
            if (!len && i + 2 < n && s[i + 1] == '#') { /* &#NN; or &#xHH; */
                char *end;
                unsigned long v = (s[i + 2] == 'x' || s[i + 2] == 'X') ? strtoul(s + i + 3, &end, 16)
                                                                       : strtoul(s + i + 2, &end, 10);
                if ((size_t)(end - s) < n && *end == ';' && v > 0 && v < 0x110000) {
                    char u[4];
                    int m = 0;
                    if (v < 0x80) u[m++] = (char)v;
                    else if (v < 0x800) { u[m++] = (char)(0xC0 | v >> 6); u[m++] = (char)(0x80 | (v & 0x3F)); }
                    else if (v < 0x10000) {
                        u[m++] = (char)(0xE0 | v >> 12); u[m++] = (char)(0x80 | ((v >> 6) & 0x3F));
                        u[m++] = (char)(0x80 | (v & 0x3F));
                    } else {
                        u[m++] = (char)(0xF0 | v >> 18); u[m++] = (char)(0x80 | ((v >> 12) & 0x3F));
                        u[m++] = (char)(0x80 | ((v >> 6) & 0x3F)); u[m++] = (char)(0x80 | (v & 0x3F));
                    }
                    if (o + m + 1 > cap) break;
                    memcpy(out + o, u, m);
                    o += m;
                    i = (size_t)(end - s) + 1;
                    continue;
                }
            }
            if (len) { out[o++] = c; i += len; continue; }
        }
        out[o++] = s[i++];
    }
    out[o] = '\0';
}

/* Sets ROOT, ROOT_ATTRS and ROOT_END from REQ; 0 when there is no root element. */
static int parse_root(void)
{
    const char *p = REQ;
    size_t n = 0;
    for (;;) { /* skip blanks and an XML declaration */
        while (isspace((unsigned char)*p)) p++;
        if (strncmp(p, "<?", 2) == 0) { p = strstr(p, "?>"); if (!p) return 0; p += 2; continue; }
        break;
    }
    if (*p != '<') return 0;
    p++;
    while (is_name_char(p[n])) n++;
    if (n == 0 || n >= sizeof ROOT) return 0;
    memcpy(ROOT, p, n);
    ROOT[n] = '\0';
    ROOT_ATTRS = p + n;
    ROOT_END = tag_end(ROOT_ATTRS);
    return ROOT_END != NULL;
}

/* Finds attribute `name` on the root element. */
static int root_attr(const char *name, char *out, size_t cap)
{
    const char *p = ROOT_ATTRS;
    size_t nl = strlen(name);
    while (p < ROOT_END) {
        const char *a, *v;
        char q;
        while (p < ROOT_END && isspace((unsigned char)*p)) p++;
        a = p;
        while (p < ROOT_END && is_name_char(*p)) p++;
        if (p == a) return 0; /* '/' or end */
        {
            size_t al = (size_t)(p - a);
            while (isspace((unsigned char)*p)) p++;
            if (*p != '=') return 0;
            p++;
            while (isspace((unsigned char)*p)) p++;
            q = *p;
            if (q != '"' && q != '\'') return 0;
            v = ++p;
            while (p < ROOT_END && *p != q) p++;
            if (al == nl && strncmp(a, name, nl) == 0) { decode(v, (size_t)(p - v), out, cap); return 1; }
            p++;
        }
    }
    return 0;
}

/* Finds element `name` after the root start tag and copies its leading text ("" when empty). */
static int element(const char *name, char *out, size_t cap)
{
    const char *p = ROOT_END;
    size_t nl = strlen(name);
    while ((p = strchr(p, '<')) != NULL) {
        p++;
        if (strncmp(p, name, nl) == 0 && !is_name_char(p[nl])) {
            const char *end = tag_end(p + nl), *t;
            if (!end) return 0;
            if (end[-1] == '/') { if (cap) out[0] = '\0'; return 1; }
            t = end + 1;
            end = strchr(t, '<');
            if (!end) end = t + strlen(t);
            decode(t, (size_t)(end - t), out, cap);
            return 1;
        }
    }
    return 0;
}

/* A command field: a root attribute or an element of that name. */
static int field(const char *name, char *out, size_t cap)
{
    if (root_attr(name, out, cap)) return 1;
    return element(name, out, cap);
}

static const char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = '\0';
    return s;
}

/* Counts UTF-8 characters. */
static size_t utf8_len(const char *s)
{
    size_t n = 0;
    for (; *s; s++) n += ((unsigned char)*s & 0xC0) != 0x80;
    return n;
}

/* Unsigned integer field. Returns 1 found and valid, 0 missing, -1 malformed. */
static int field_uint(const char *name, unsigned long *v)
{
    char buf[64];
    const char *s;
    char *end;
    if (!field(name, buf, sizeof buf)) return 0;
    s = trim(buf);
    if (!isdigit((unsigned char)*s)) return -1;
    *v = strtoul(s, &end, 10);
    return *end == '\0' ? 1 : -1;
}

/* Parses a non-negative decimal with '.' or ',' into an integer scaled by 10^scale, rounding
 * half away from zero. 1 on success. */
static int parse_scaled(const char *s, int scale, long long *out)
{
    long long v = 0;
    int digits = 0, frac = -1, extra = -1;
    while (isspace((unsigned char)*s)) s++;
    if (*s == '+') s++;
    for (; *s; s++) {
        if (isdigit((unsigned char)*s)) {
            if (frac >= 0 && frac >= scale) { if (extra < 0) extra = *s - '0'; continue; }
            if (v > 922337203685477LL) return 0;
            v = v * 10 + (*s - '0');
            digits++;
            if (frac >= 0) frac++;
        } else if ((*s == '.' || *s == ',') && frac < 0) frac = 0;
        else break;
    }
    while (isspace((unsigned char)*s)) s++;
    if (*s || !digits) return 0;
    if (frac < 0) frac = 0;
    for (; frac < scale; frac++) v *= 10; /* pad missing fraction digits */
    if (extra >= 5) v++;
    *out = v;
    return 1;
}

/* Money field in pennies. 1 found and valid, 0 missing, -1 malformed. */
static int field_pennies(const char *name, long long *v)
{
    char buf[64];
    if (!field(name, buf, sizeof buf)) return 0;
    return parse_scaled(buf, 0, v) ? 1 : -1;
}

/* Decodes a hex string into bytes; 0 when it is not hex. */
static int hex_decode(const char *hex, unsigned char *out, size_t cap, size_t *len)
{
    size_t n = strlen(hex), i;
    if (n % 2 || n / 2 > cap) return 0;
    for (i = 0; i < n; i += 2) {
        int hi = isxdigit((unsigned char)hex[i]), lo = isxdigit((unsigned char)hex[i + 1]);
        char b[3] = {hex[i], hex[i + 1], 0};
        if (!hi || !lo) return 0;
        out[i / 2] = (unsigned char)strtoul(b, NULL, 16);
    }
    *len = n / 2;
    return 1;
}

/* ---------------------------------------------------------------------------------------------
 * Writing the answer
 * ------------------------------------------------------------------------------------------- */
static struct { char b[65536]; size_t n; int overflow, body; } O;

static void put(const char *s)
{
    size_t n = strlen(s);
    if (O.n + n + 1 > sizeof O.b) { O.overflow = 1; return; }
    memcpy(O.b + O.n, s, n + 1);
    O.n += n;
}

static void putf(const char *fmt, ...)
{
    char buf[512];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    put(buf);
}

static void put_esc(const char *s)
{
    char one[2] = {0, 0};
    for (; *s; s++) {
        switch (*s) {
        case '&': put("&amp;"); break;
        case '<': put("&lt;"); break;
        case '>': put("&gt;"); break;
        case '"': put("&quot;"); break;
        case '\'': put("&apos;"); break;
        default: one[0] = *s; put(one);
        }
    }
}

/* Starts the answer: root element with RC, KKTRC and FNRC. */
static void ans(int rc, int kktrc)
{
    O.n = 0; O.overflow = 0; O.body = 0; O.b[0] = '\0';
    put("<"); put(ROOT);
    putf(" RC=\"%d\" KKTRC=\"%d\" FNRC=\"0x0\"", rc, kktrc);
}
static void attr(const char *name, const char *v) { putf(" %s=\"", name); put_esc(v); put("\""); }
static void attr_u(const char *name, unsigned long long v) { putf(" %s=\"%llu\"", name, v); }
static void body(void) { if (!O.body) { put(">"); O.body = 1; } }
static void elem(const char *name, const char *v) { body(); putf("<%s>", name); put_esc(v); putf("</%s>", name); }
static void elem_u(const char *name, unsigned long long v) { body(); putf("<%s>%llu</%s>", name, v, name); }
static void elem_ll(const char *name, long long v) { body(); putf("<%s>%lld</%s>", name, v, name); }
static void end(void) { if (O.body) { put("</"); put(ROOT); put(">"); } else put("/>"); }

/* An answer with only the codes: the command was refused. */
static void fail(int rc) { ans(rc, 0); end(); }

/* ---------------------------------------------------------------------------------------------
 * Register helpers
 * ------------------------------------------------------------------------------------------- */

/* What the printer's sensors report now (GetPrnSt's KKTRC). */
static int sensors(void)
{
    if (R.cover) return KKT_COVER_OPEN;
    if (!R.paper) return KKT_PAPER_OUT;
    if (R.near_end) return KKT_NEAR_END;
    return 0;
}

/* Prints a closed document (fd 0: non-fiscal). With the cover open or no paper nothing is printed
 * and the document waits (PREVIOUS, Print); returns the KKTRC to answer with. */
static int print_doc(unsigned fd)
{
    int k = sensors();
    if (!k && R.print_faults > 0) { R.print_faults--; k = KKT_OFFLINE; }
    if (k == KKT_COVER_OPEN || k == KKT_PAPER_OUT || k == KKT_OFFLINE) { R.pending = 1; R.pending_fd = fd; }
    else R.pending = 0;
    return k;
}

/* Shift open for more than 24 hours by the register's clock (GetShStat State 9). */
static int shift_expired(void) { return R.shift_open && reg_now() - R.shift_opened > 24 * 3600; }

static uint32_t fnv1a(const char *s)
{
    uint32_t h = 2166136261u;
    while (*s) { h ^= (unsigned char)*s++; h *= 16777619u; }
    return h;
}

static uint32_t crc32(const char *s)
{
    uint32_t c = 0xFFFFFFFFu;
    int k;
    while (*s) {
        c ^= (unsigned char)*s++;
        for (k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (0u - (c & 1)));
    }
    return ~c;
}

/* Stores a fiscal document; its fiscal sign is a hash of the storage number and its data.
 * Returns its FD number, 0 when out of memory. */
static unsigned add_fd(int type, time_t t, long long sum, unsigned check)
{
    char key[160];
    struct fdoc *d;
    if (R.ndocs == R.docs_cap) {
        unsigned cap = R.docs_cap ? R.docs_cap * 2 : 64;
        struct fdoc *nd = realloc(R.docs, cap * sizeof *nd);
        if (!nd) return 0;
        R.docs = nd;
        R.docs_cap = cap;
    }
    d = &R.docs[R.ndocs++];
    d->type = type; d->t = t; d->sum = sum; d->check = check; d->shift = R.shift_no;
    snprintf(key, sizeof key, "%s|%u|%d|%lld|%lld|%u|%u", FN_NUMBER, R.ndocs, type, (long long)t, sum, check,
             R.shift_no);
    d->fp = fnv1a(key);
    if (!d->fp) d->fp = 1;
    return R.ndocs;
}

/* The plugin's DocumentType / FiscalDocumentType enums are read by member name. They have no
 * member for a shift-open report or a settlement report; those are given as None. */
static const char *doc_type_name(int t)
{
    switch (t) {
    case FT_REG: return "Registration";
    case FT_SHIFT_CLOSE: return "Closing";
    case FT_CORRECTION: return "Correction";
    case FT_RECEIPT: return "Check";
    default: return "None";
    }
}
static unsigned ofd_queue(void) { return R.ndocs + 1 - R.ofd_first_unsent; }

static void clear_mark(void) { R.km_len = 0; R.km_step = 0; R.km_valid = 0; R.mark_ready = 0; }

static void close_doc(void)
{
    memset(&R.doc, 0, sizeof R.doc);
    R.doc.kind = DOC_NONE;
    R.mark_ready = 0;
}

/* Checks a marking code as data. NULL when valid, otherwise the reason. A code is GS
 * (0x1D)-separated groups of printable characters; the first begins with "01" and a GTIN of
 * 14 digits, and something must follow the GTIN. */
static const char *km_check(const unsigned char *c, size_t n)
{
    size_t i, start = 0;
    if (n == 0) return "код маркировки пуст";
    if (n < 16 || c[0] != '0' || c[1] != '1') return "код маркировки не начинается с 01 и GTIN";
    for (i = 2; i < 16; i++)
        if (!isdigit(c[i])) return "GTIN кода маркировки не из 14 цифр";
    for (i = 0; i <= n; i++) {
        if (i == n || c[i] == 0x1D) {
            if (i == start) return "пустая группа в коде маркировки";
            start = i + 1;
        } else if (c[i] < 0x21 || c[i] > 0x7E) return "недопустимый символ в коде маркировки";
    }
    if (n == 16) return "в коде маркировки нет ничего, кроме GTIN";
    return NULL;
}

/* Code type (p2100): 0 not identified, 1 GTIN and serial, 2 also carrying a verification group
 * (AI 91, 92 or 93). */
static int km_type(const unsigned char *c, size_t n)
{
    size_t i;
    if (km_check(c, n)) return 0;
    for (i = 0; i + 2 < n; i++)
        if (c[i] == 0x1D && c[i + 1] == '9' && c[i + 2] >= '1' && c[i + 2] <= '3') return 2;
    return 1;
}

/* Takes a marking code as text: GS may be written "#29" or "\u2022" (the XML cannot carry 0x1D). */
static size_t raw_code(const char *t, unsigned char *out, size_t cap)
{
    size_t n = 0;
    while (*t && n < cap) {
        if (strncmp(t, "#29", 3) == 0) { out[n++] = 0x1D; t += 3; }
        else if (strncmp(t, "\xE2\x80\xA2", 3) == 0) { out[n++] = 0x1D; t += 3; }
        else out[n++] = (unsigned char)*t++;
    }
    return n;
}

/* Reads p2000, checks it and makes it the code under check. The plugin sends the code's bytes in
 * hex; a value that is not hex, or whose bytes are no valid code while its text is, is taken as
 * the code's text. Returns the failure reason or NULL; *found tells whether p2000 was there. */
static const char *take_code(const char *tag, int *found)
{
    char text[600];
    const char *t, *why = NULL;
    unsigned char raw[256];
    size_t rn;
    int is_hex;
    *found = field(tag, text, sizeof text);
    if (!*found) return NULL;
    clear_mark();
    t = trim(text);
    rn = raw_code(t, raw, sizeof raw);
    is_hex = hex_decode(t, R.km, sizeof R.km, &R.km_len);
    if (is_hex) why = km_check(R.km, R.km_len);
    if (!is_hex || (why && !km_check(raw, rn))) {
        memcpy(R.km, raw, rn);
        R.km_len = rn;
        why = km_check(R.km, R.km_len);
    }
    R.km_valid = why == NULL;
    R.km_step = 1;
    return why;
}

/* p2004: bit 0 the code was checked, bit 1 it is valid; written in hex as the plugin reads it. */
static const char *km_p2004(void) { return R.km_valid ? "3" : (R.km_len ? "1" : "0"); }

/* ---------------------------------------------------------------------------------------------
 * Commands
 * ------------------------------------------------------------------------------------------- */

/* GetDT: the register's clock. */
static void c_getdt(void)
{
    char dt[32];
    fmt_time(reg_now(), DT_FMT, dt, sizeof dt);
    ans(0, 0); attr("DT", dt); end();
}

/* SetDT DT="yyyy-MM-ddTHH:mm:ss": moves the clock; never before the last fiscal document. */
static void c_setdt(void)
{
    char buf[64], dt[32];
    time_t t;
    if (!field("DT", buf, sizeof buf)) { fail(RC_MISSING_PARAM); return; }
    if (!parse_dt(trim(buf), &t)) { fail(RC_BAD_DATETIME); return; }
    if (R.ndocs && t < R.docs[R.ndocs - 1].t) { fail(RC_CLOCK_BACK); return; }
    R.clock_offset = (long)(t - time(NULL));
    fmt_time(reg_now(), DT_FMT, dt, sizeof dt);
    ans(0, 0); attr("DT", dt); end();
}

static void put_totals(const char *name, const struct totals *t)
{
    int i;
    body();
    putf("<%s COUNT=\"%u\"><TOTAL GT=\"%lld\" p1136=\"%lld\" p1138=\"%lld\" p1218=\"%lld\" p1219=\"%lld\" "
         "p1220=\"%lld\"/><TAX",
         name, t->count, t->gt, t->cash, t->card, t->prepaid, t->credit, t->counter);
    for (i = 0; i < 6; i++) putf(" %s=\"%lld\"", TAX_ATTR[i], t->tax[i]);
    putf("/></%s>", name);
}

static void put_corr(const struct corr_totals *c, unsigned count)
{
    static const char *K[4] = {"INCOME", "REFUND", "PAYOUT", "RETURN"};
    int i;
    body();
    putf("<CORR COUNT=\"%u\">", count);
    for (i = 0; i < 4; i++) putf("<%s COUNT=\"%u\" TOTAL=\"%lld\"/>", K[i], c[i].count, c[i].total);
    put("</CORR>");
}

/* GetShStat Mod Print: shift number, state (0 closed, 1 open, 9 open over 24 hours) and the
 * shift's counters; Print="1" prints them as an X report. */
static void c_getshstat(void)
{
    unsigned long print = 0;
    int k = 0;
    if (field_uint("Print", &print) < 0 || print > 1) { fail(RC_BAD_PARAM); return; }
    if (print) k = print_doc(0);
    ans(0, k);
    attr_u("SHIFT", R.shift_no);
    attr_u("State", R.shift_open ? (shift_expired() ? 9 : 1) : 0);
    attr_u("COUNT", R.shift_docs);
    put_totals("INCOME", &R.sh[0]);
    put_totals("REFUND", &R.sh[1]);
    put_totals("PAYOUT", &R.sh[2]);
    put_totals("RETURN", &R.sh[3]);
    put_corr(R.corr, R.corr_count);
    end();
}

/* GetFNStat Mod: the storage's counters over the closed shifts; ACCUM GT is their net sales
 * (income less refunds). */
static void c_getfnstat(void)
{
    ans(0, 0);
    attr("p1041", FN_NUMBER);
    put_totals("INCOME", &R.fn[0]);
    put_totals("REFUND", &R.fn[1]);
    put_totals("PAYOUT", &R.fn[2]);
    put_totals("RETURN", &R.fn[3]);
    put_corr(R.fn_corr, R.fn_corr_count);
    body();
    putf("<ACCUM GT=\"%lld\"/>", R.fn[0].gt - R.fn[1].gt);
    end();
}

/* Resolves an FD attribute (0xFFFFFFFF: the last document); 0 when there is no such document. */
static unsigned fd_arg(void)
{
    unsigned long fd = 0;
    int r = field_uint("FD", &fd);
    if (r < 0) return 0;
    if (r == 0 || fd == 0xFFFFFFFFul) fd = R.ndocs;
    return (fd >= 1 && fd <= R.ndocs) ? (unsigned)fd : 0;
}

/* GetDocStat: the open document (its type, status None) or, with none open, the last fiscal
 * document with its OFD status (Formed while queued, OkOFD once confirmed). N is the document's
 * number: the FD an open receipt or correction will get, else the last FD (the plugin hands N to
 * the front as the document number). */
static void c_getdocstat(void)
{
    const char *type, *stat;
    unsigned n = R.ndocs;
    if (R.doc.kind != DOC_NONE) {
        type = R.doc.kind == DOC_RECEIPT ? "Check" : R.doc.kind == DOC_CORRECTION ? "Correction" : "None";
        stat = "None";
        if (R.doc.kind != DOC_NONFISCAL) n++;
    } else {
        type = doc_type_name(R.docs[R.ndocs - 1].type);
        stat = R.ndocs >= R.ofd_first_unsent ? "Formed" : "OkOFD";
    }
    ans(0, 0); attr_u("N", n); elem("DType", type); elem("DStat", stat); end();
}

/* RParam SEC: 1 registration, 2 receipt settings. */
static void c_rparam(void)
{
    unsigned long sec;
    char buf[64];
    if (field_uint("SEC", &sec) != 1) { fail(field("SEC", buf, sizeof buf) ? RC_BAD_PARAM : RC_MISSING_PARAM); return; }
    if (sec < 1 || sec > 2) { fail(RC_BAD_PARAM); return; }
    ans(0, 0);
    attr_u("NAME", sec);
    switch (sec) {
    case 1: {
        char dt[32];
        fmt_time(R.docs[0].t, DT_FMT, dt, sizeof dt);
        elem_u("RegNo", 1); /* registrations made */
        elem("FD", "1");
        elem("DT", dt);
        elem_u("p1205", 0);
        elem("p1101", "");
        elem("p1013", KKT_SERIAL);
        elem("p1188", FW_VERSION);
        elem("p1189", FFD_CODE);
        elem("p1190", FFD_CODE);
        elem("p1209", FFD_CODE);
        elem("p1037", KKT_REG_NUMBER);
        elem("p1018", USER_INN);
        elem("p1048", USER_NAME);
        elem("p1009", SETTLE_ADDRESS);
        elem("p1187", SETTLE_PLACE);
        elem("p1017", OFD_INN);
        elem("p1046", OFD_NAME);
        elem("p1036", "");
        elem("p1117", SENDER_EMAIL);
        elem("p1060", FNS_SITE);
        elem_u("p1057", 0);
        elem_u("p1062", R.p1062);
        elem_u("WorkMode", 0);
        elem_u("ExtWorkMode", 0);
        break;
    }
    case 2:
        elem_u("Line", R.line); elem_u("CUT", R.cut); elem_u("Round", R.round);
        elem_u("QR", R.qr); elem_u("TZ", R.tz);
        break;
    }
    end();
}

/* OpenCdrw: opens the cash drawer. */
static void c_opencdrw(void) { R.drawer_open = 1; fail(0); }

/* CntrlCdrw: DRAWER 1 open, 0 closed; an open drawer is pushed shut after it is reported. */
static void c_cntrlcdrw(void)
{
    ans(0, 0); attr_u("DRAWER", R.drawer_open); end();
    R.drawer_open = 0;
}

/* SetCashier p1021 p1203 keep. */
static void c_setcashier(void)
{
    char name[256], inn[64];
    unsigned long keep = 0;
    if (!field("p1021", name, sizeof name)) { fail(RC_MISSING_PARAM); return; }
    if (!*trim(name)) { fail(RC_BAD_PARAM); return; }
    if (utf8_len(trim(name)) > 64) { fail(RC_TOO_LONG); return; }
    if (!field("p1203", inn, sizeof inn)) inn[0] = '\0';
    {
        const char *s = trim(inn);
        size_t n = strlen(s), i;
        for (i = 0; i < n; i++)
            if (!isdigit((unsigned char)s[i])) { fail(RC_BAD_INN); return; }
        if (n && n != 10 && n != 12) { fail(RC_BAD_INN); return; }
    }
    if (field_uint("keep", &keep) < 0) { fail(RC_BAD_PARAM); return; }
    R.cashier_set = 1;
    fail(0);
}

/* Setup Round: the receipt rounding (0 none, 1 to the ruble). */
static void c_setup(void)
{
    unsigned long v;
    int r = field_uint("Round", &v);
    if (r < 0 || (r && v > 1)) { fail(RC_BAD_PARAM); return; }
    if (r) R.round = (int)v;
    fail(0);
}

/* Reads the Print attribute/element (0 or 1, default `dflt`); -1 when malformed. */
static int print_flag(int dflt)
{
    unsigned long p;
    int r = field_uint("Print", &p);
    if (r == 0) return dflt;
    if (r < 0 || p > 1) return -1;
    return (int)p;
}

/* OpenShift Print: opens the next shift with its report (a fiscal document). */
static void c_openshift(void)
{
    int print = print_flag(1), k = 0;
    unsigned fd;
    if (print < 0) { fail(RC_BAD_PARAM); return; }
    if (R.shift_open) { fail(RC_SHIFT_OPEN); return; }
    if (R.doc.kind != DOC_NONE) { fail(RC_DOC_OPEN); return; }
    if (!R.cashier_set) { fail(RC_NO_CASHIER); return; }
    R.shift_no++;
    R.shift_open = 1;
    R.shift_opened = reg_now();
    R.shift_docs = 0;
    memset(R.sh, 0, sizeof R.sh);
    memset(R.corr, 0, sizeof R.corr);
    R.corr_count = 0;
    fd = add_fd(FT_SHIFT_OPEN, R.shift_opened, 0, 0);
    if (!fd) { fail(RC_NO_MEMORY); return; }
    if (print) k = print_doc(fd);
    ans(0, k); attr_u("Shift", R.shift_no); attr_u("FD", fd); attr_u("FP", R.docs[fd - 1].fp); end();
}

/* CloseShift Print: closes the shift with its report; its counters join the storage totals. */
static void c_closeshift(void)
{
    int print = print_flag(1), k = 0, i, j;
    unsigned fd;
    if (print < 0) { fail(RC_BAD_PARAM); return; }
    if (!R.shift_open) { fail(RC_SHIFT_CLOSED); return; }
    if (R.doc.kind != DOC_NONE) { fail(RC_DOC_OPEN); return; }
    if (!R.cashier_set) { fail(RC_NO_CASHIER); return; }
    fd = add_fd(FT_SHIFT_CLOSE, reg_now(), 0, 0);
    if (!fd) { fail(RC_NO_MEMORY); return; }
    for (i = 0; i < 4; i++) {
        R.fn[i].count += R.sh[i].count; R.fn[i].gt += R.sh[i].gt; R.fn[i].cash += R.sh[i].cash;
        R.fn[i].card += R.sh[i].card; R.fn[i].prepaid += R.sh[i].prepaid;
        R.fn[i].credit += R.sh[i].credit; R.fn[i].counter += R.sh[i].counter;
        for (j = 0; j < 6; j++) R.fn[i].tax[j] += R.sh[i].tax[j];
        R.fn_corr[i].count += R.corr[i].count; R.fn_corr[i].total += R.corr[i].total;
    }
    R.fn_corr_count += R.corr_count;
    memset(R.sh, 0, sizeof R.sh);
    memset(R.corr, 0, sizeof R.corr);
    R.corr_count = 0;
    R.shift_docs = 0;
    R.shift_open = 0;
    if (print) k = print_doc(fd);
    ans(0, k); attr_u("Shift", R.shift_no); attr_u("FD", fd); attr_u("FP", R.docs[fd - 1].fp); end();
}

/* Starts a receipt (SCh) or a correction (SCorB): shared checks and settlement sign / taxation. */
static int start_fiscal(int kind)
{
    unsigned long p1054, p1055;
    int print = print_flag(1), r;
    if (print < 0) return RC_BAD_PARAM;
    if (R.doc.kind != DOC_NONE) return RC_DOC_OPEN;
    if (!R.shift_open) return RC_SHIFT_CLOSED;
    if (shift_expired()) return RC_SHIFT_EXPIRED;
    if (!R.cashier_set) return RC_NO_CASHIER;
    if ((r = field_uint("p1054", &p1054)) != 1) return r ? RC_P1054 : RC_MISSING_PARAM;
    if (p1054 < 1 || p1054 > 4) return RC_P1054;
    if ((r = field_uint("p1055", &p1055)) != 1) return r ? RC_TAX_SYSTEM : RC_MISSING_PARAM;
    if (p1055 > 5 || !(R.p1062 >> p1055 & 1)) return RC_TAX_SYSTEM;
    close_doc();
    R.doc.kind = kind;
    R.doc.stage = kind == DOC_RECEIPT ? ST_HEADER : ST_ITEMS; /* a correction takes items at once */
    R.doc.print = print;
    R.doc.p1054 = (unsigned)p1054;
    return 0;
}

/* SCh p1054 p1055 Print ...: starts a receipt (header stage). */
static void c_sch(void) { fail(start_fiscal(DOC_RECEIPT)); }

/* SCorB Print p1054 p1055 p1173 p1174{p1179 p1178}: starts a correction receipt. */
static void c_scorb(void)
{
    unsigned long p1173;
    char date[64];
    time_t t;
    int r = field_uint("p1173", &p1173);
    if (r == 0) { fail(RC_MISSING_PARAM); return; }
    if (r < 0 || p1173 > 1) { fail(RC_BAD_PARAM); return; }
    if (!element("p1178", date, sizeof date)) { fail(RC_MISSING_PARAM); return; }
    {   /* the date of the corrected settlement, yyyy-MM-dd */
        char dt[80];
        snprintf(dt, sizeof dt, "%sT00:00:00", trim(date));
        if (!parse_dt(dt, &t)) { fail(RC_BAD_DATETIME); return; }
    }
    fail(start_fiscal(DOC_CORRECTION));
}

/* OCh: the receipt's header is done; items follow. */
static void c_och(void)
{
    if (R.doc.kind != DOC_RECEIPT) { fail(RC_RECEIPT_NOT_OPEN); return; }
    if (R.doc.stage != ST_HEADER) { fail(RC_WRONG_STAGE); return; }
    R.doc.stage = ST_ITEMS;
    fail(0);
}

/* Checks that a receipt or correction takes items now. */
static int items_allowed(void)
{
    if (R.doc.kind != DOC_RECEIPT && R.doc.kind != DOC_CORRECTION) return RC_RECEIPT_NOT_OPEN;
    if (R.doc.stage != ST_ITEMS) return RC_WRONG_STAGE;
    return 0;
}

/* AddItem p1030 p2108 p1023 p1079 p1043 p1199 p1214 p1212 ...: an item; prices in pennies. */
static void c_additem(void)
{
    char name[512], qty[64];
    unsigned long unit = 0, price, cost, vat, p1214, p1212;
    long long q, expect;
    int r, slot;
    if ((r = items_allowed())) { fail(r); return; }
    if (!element("p1030", name, sizeof name)) { fail(RC_MISSING_PARAM); return; }
    if (!*trim(name)) { fail(RC_ITEM_NAME); return; }
    if (utf8_len(trim(name)) > 128) { fail(RC_ITEM_NAME); return; }
    if (field_uint("p2108", &unit) < 0 || unit > 255) { fail(RC_ITEM_UNIT); return; }
    if (!element("p1023", qty, sizeof qty)) { fail(RC_MISSING_PARAM); return; }
    if (!parse_scaled(qty, 3, &q) || q <= 0 || q > 99999999LL) { fail(RC_ITEM_QUANTITY); return; }
    if ((r = field_uint("p1079", &price)) != 1) { fail(r ? RC_ITEM_PRICE : RC_MISSING_PARAM); return; }
    if ((r = field_uint("p1043", &cost)) != 1) { fail(r ? RC_ITEM_COST : RC_MISSING_PARAM); return; }
    if ((r = field_uint("p1199", &vat)) != 1) { fail(r ? RC_ITEM_VAT : RC_MISSING_PARAM); return; }
    if (vat < 1 || vat > 12) { fail(RC_ITEM_VAT); return; }
    if ((r = field_uint("p1214", &p1214)) != 1 || p1214 < 1 || p1214 > 7) { fail(r ? RC_P1214 : RC_MISSING_PARAM); return; }
    if ((r = field_uint("p1212", &p1212)) != 1 || p1212 < 1 || p1212 > 33) { fail(r ? RC_P1212 : RC_MISSING_PARAM); return; }
    expect = ((long long)price * q + 500) / 1000; /* price x quantity, to the penny */
    if (llabs(expect - (long long)cost) > 1) { fail(RC_ITEM_COST); return; }
    R.doc.items++;
    R.doc.sum += (long long)cost;
    slot = tax_slot((int)vat);
    if (slot >= 0) R.doc.tax[slot] += (long long)cost;
    if (R.mark_ready) clear_mark();
    fail(0);
}

/* AddTXT FN Str: a text line in the open document (at most 2000 characters, as the plugin
 * splits longer text). */
static void c_addtxt(void)
{
    static char str[32768];
    char fn[32];
    if (R.doc.kind == DOC_NONE) { fail(RC_NO_OPEN_DOC); return; }
    if (!field("Str", str, sizeof str)) { fail(RC_MISSING_PARAM); return; }
    if (field("FN", fn, sizeof fn)) {
        const char *s = trim(fn);
        size_t i;
        for (i = 0; s[i]; i++)
            if (!isdigit((unsigned char)s[i])) { fail(RC_BAD_PARAM); return; }
        if (i != 6) { fail(RC_BAD_PARAM); return; }
    }
    if (utf8_len(str) > 2000) { fail(RC_TOO_LONG); return; }
    fail(0);
}

/* AddBC TYPE X Y ALIGN VAL TEXT: a barcode (0 EAN-13, 1 QR) in the open document. */
static void c_addbc(void)
{
    char val[4096];
    unsigned long type;
    const char *v;
    size_t n, i;
    if (R.doc.kind == DOC_NONE) { fail(RC_NO_OPEN_DOC); return; }
    if (field_uint("TYPE", &type) != 1 || type > 1) { fail(RC_BAD_PARAM); return; }
    if (!element("VAL", val, sizeof val)) { fail(RC_MISSING_PARAM); return; }
    v = type == 0 ? trim(val) : val;
    n = strlen(v);
    if (type == 0) { /* EAN-13: 12 digits, or 13 with a right check digit */
        int sum = 0;
        for (i = 0; i < n; i++)
            if (!isdigit((unsigned char)v[i])) { fail(RC_BAD_DATA); return; }
        if (n != 12 && n != 13) { fail(RC_BAD_DATA); return; }
        for (i = 0; i < 12; i++) sum += (v[i] - '0') * (i % 2 ? 3 : 1);
        if (n == 13 && v[12] - '0' != (10 - sum % 10) % 10) { fail(RC_BAD_DATA); return; }
    } else {
        if (n == 0) { fail(RC_BAD_DATA); return; }
        if (n > 2953) { fail(RC_TOO_LONG); return; } /* QR capacity in bytes */
    }
    fail(0);
}

/* AddDR p1008 / p1192 / p1084{p1085 p1086}: customer contact and additional properties. */
static void c_adddr(void)
{
    char buf[512];
    int any = 0;
    if (R.doc.kind != DOC_RECEIPT && R.doc.kind != DOC_CORRECTION) { fail(RC_RECEIPT_NOT_OPEN); return; }
    if (R.doc.stage == ST_CLOSING) { fail(RC_WRONG_STAGE); return; }
    if (element("p1008", buf, sizeof buf)) { if (!*trim(buf)) { fail(RC_BAD_PARAM); return; } any = 1; }
    if (element("p1192", buf, sizeof buf)) { if (!*trim(buf)) { fail(RC_BAD_PARAM); return; } any = 1; }
    if (element("p1084", buf, sizeof buf)) {
        if (!element("p1085", buf, sizeof buf) || !element("p1086", buf, sizeof buf)) { fail(RC_MISSING_PARAM); return; }
        any = 1;
    }
    fail(any ? 0 : RC_MISSING_PARAM);
}

/* Takes the payments of ECh / ECorB (pennies) and checks them against the total. */
static int take_payments(long long total, const char *card_tag)
{
    long long cash = 0, card = 0, pre = 0, cre = 0, cnt = 0, noncash;
    if (field_pennies("p1031", &cash) < 0 || field_pennies(card_tag, &card) < 0 ||
        field_pennies("p1215", &pre) < 0 || field_pennies("p1216", &cre) < 0 || field_pennies("p1217", &cnt) < 0)
        return RC_BAD_PARAM;
    noncash = card + pre + cre + cnt;
    if (cash + noncash < total) return RC_UNDERPAID;
    if (noncash > total) return RC_NONCASH_OVER; /* change is given in cash only */
    R.doc.cash = cash; R.doc.card = card; R.doc.prepaid = pre; R.doc.credit = cre; R.doc.counter = cnt;
    R.doc.change = cash + noncash - total;
    R.doc.total = total;
    return 0;
}

/* Rounding of the receipt total (pennies): D when given, else the kopecks with Round=1. */
static int rounding_of(long long sum, long long d, long long *rounding)
{
    if (d > 0) {
        if (d > 99) return RC_ROUND_OVER;
        if (d > sum % 100) return RC_ROUND_RUBLES;
        *rounding = d;
    } else
        *rounding = R.round ? sum % 100 : 0;
    return 0;
}

/* ECh F D p1031 p1081 p1215 p1216 p1217: the payments; the receipt goes to its trailer stage.
 * D is the rounding in pennies, as the plugin sends it (its RoundSum); F is not used. */
static void c_ech(void)
{
    long long d = 0, rounding;
    int r;
    char buf[64];
    if (R.doc.kind != DOC_RECEIPT) { fail(RC_RECEIPT_NOT_OPEN); return; }
    if (R.doc.stage != ST_ITEMS) { fail(RC_WRONG_STAGE); return; }
    if (R.doc.items == 0) { fail(RC_EMPTY_RECEIPT); return; }
    if (root_attr("D", buf, sizeof buf) && !parse_scaled(buf, 0, &d)) { fail(RC_BAD_PARAM); return; }
    if ((r = rounding_of(R.doc.sum, d, &rounding))) { fail(r); return; }
    if ((r = take_payments(R.doc.sum - rounding, "p1081"))) { fail(r); return; }
    R.doc.stage = ST_CLOSING;
    fail(0);
}

/* Fiscalizes the open receipt or correction: FD, fiscal sign, counters, OFD queue. Returns FD. */
static unsigned fiscalize(void)
{
    int k = (int)R.doc.p1054 - 1, i;
    unsigned fd = add_fd(R.doc.kind == DOC_RECEIPT ? FT_RECEIPT : FT_CORRECTION, reg_now(), R.doc.total,
                         R.shift_docs + 1);
    if (!fd) return 0;
    R.shift_docs++;
    if (R.doc.kind == DOC_RECEIPT) {
        struct totals *t = &R.sh[k];
        t->count++;
        t->gt += R.doc.total;
        t->cash += R.doc.cash - R.doc.change;
        t->card += R.doc.card;
        t->prepaid += R.doc.prepaid;
        t->credit += R.doc.credit;
        t->counter += R.doc.counter;
        for (i = 0; i < 6; i++) t->tax[i] += R.doc.tax[i];
    } else {
        R.corr[k].count++;
        R.corr[k].total += R.doc.total;
        R.corr_count++;
    }
    return fd;
}

/* The receipt answer fields shared by CCh and FCh (and ECorB with Automat). */
static void put_receipt(unsigned fd, int automat)
{
    const struct fdoc *d = &R.docs[fd - 1];
    char date[16], tm[16];
    fmt_time(d->t, "%Y-%m-%d", date, sizeof date);
    fmt_time(d->t, "%H:%M:%S", tm, sizeof tm);
    attr_u("CHECK", d->check);
    attr_u("FD", fd);
    attr_u("FP", d->fp);
    elem("Kassa", KKT_REG_NUMBER);
    if (automat) elem("Automat", KKT_SERIAL);
    elem("DateFD", date);
    elem("TimeFD", tm);
    elem_ll("SumCk", d->sum);
}

/* CCh: closes the paid receipt into the fiscal storage; printing follows with FCh. */
static void c_cch(void)
{
    unsigned fd;
    int print;
    if (R.doc.kind != DOC_RECEIPT) { fail(RC_RECEIPT_NOT_OPEN); return; }
    if (R.doc.stage != ST_CLOSING) { fail(RC_WRONG_STAGE); return; }
    fd = fiscalize();
    if (!fd) { fail(RC_NO_MEMORY); return; }
    print = R.doc.print;
    close_doc();
    if (print) { R.pending = 1; R.pending_fd = fd; } /* waits for FCh */
    ans(0, 0); put_receipt(fd, 0); end();
}

/* FCh: prints the receipt closed by CCh. */
static void c_fch(void)
{
    unsigned fd = R.pending_fd;
    int k;
    if (!R.pending || !fd || R.docs[fd - 1].type != FT_RECEIPT) { fail(RC_NO_OPEN_DOC); return; }
    k = print_doc(fd);
    ans(0, k); put_receipt(fd, 0); end();
}

/* Print: prints again the document whose print failed (GetPrnSt PREVIOUS). */
static void c_print(void)
{
    if (!R.pending) { fail(RC_NO_OPEN_DOC); return; }
    ans(0, print_doc(R.pending_fd)); end();
}

/* ECorB p1031 p1081 p1215 p1216 p1217: pays, closes and prints (if asked) the correction. */
static void c_ecorb(void)
{
    unsigned fd;
    int r, k = 0, print;
    if (R.doc.kind != DOC_CORRECTION) { fail(RC_CORR_NOT_OPEN); return; }
    if (R.doc.items == 0) { fail(RC_EMPTY_RECEIPT); return; }
    if ((r = take_payments(R.doc.sum, "p1081"))) { fail(r); return; }
    fd = fiscalize();
    if (!fd) { fail(RC_NO_MEMORY); return; }
    print = R.doc.print;
    close_doc();
    if (print) k = print_doc(fd);
    ans(0, k); put_receipt(fd, 1); end();
}

/* CancelFD: drops the open document. */
static void c_cancelfd(void)
{
    if (R.doc.kind == DOC_NONE) { fail(RC_NO_OPEN_DOC); return; }
    close_doc();
    clear_mark();
    fail(0);
}

/* CRep Print: the report on the current state of settlements (a fiscal document). */
static void c_crep(void)
{
    int print = print_flag(1), k = 0;
    unsigned undoc = ofd_queue(), fd;
    char first[32] = "";
    if (print < 0) { fail(RC_BAD_PARAM); return; }
    if (R.doc.kind != DOC_NONE) { fail(RC_DOC_OPEN); return; }
    if (undoc) fmt_time(R.docs[R.ofd_first_unsent - 1].t, DT_FMT, first, sizeof first);
    fd = add_fd(FT_CREP, reg_now(), 0, 0);
    if (!fd) { fail(RC_NO_MEMORY); return; }
    if (print) k = print_doc(fd);
    ans(0, k);
    attr_u("UnDoc", undoc);
    if (undoc) attr("DateUnDoc", first);
    attr_u("OFDSt", R.ofd_up);
    attr_u("FD", fd);
    attr_u("FP", R.docs[fd - 1].fp);
    end();
}

/* SNonFD R: starts a non-fiscal document. */
static void c_snonfd(void)
{
    unsigned long r = 0;
    if (field_uint("R", &r) < 0 || r > 1) { fail(RC_BAD_PARAM); return; }
    if (R.doc.kind != DOC_NONE) { fail(RC_DOC_OPEN); return; }
    close_doc();
    R.doc.kind = DOC_NONFISCAL;
    fail(0);
}

/* ENonFD: closes and prints the non-fiscal document. */
static void c_enonfd(void)
{
    if (R.doc.kind != DOC_NONFISCAL) { fail(RC_NO_OPEN_DOC); return; }
    close_doc();
    ans(0, print_doc(0)); end();
}

/* GetPrnSt: the sensors in KKTRC; PREVIOUS 1 while a document waits to be printed. */
static void c_getprnst(void) { ans(0, sensors()); attr_u("PREVIOUS", R.pending); end(); }

/* GetOFDSt: the OFD queue; after the report a reachable OFD confirms what was queued. */
static void c_getofdst(void)
{
    unsigned q = ofd_queue();
    ans(0, 0);
    elem("p1041", FN_NUMBER);
    elem_u("OFDSt", R.ofd_up);
    elem_u("Count", q);
    elem("PendingNo", "0");
    if (q) {
        char dt[32];
        fmt_time(R.docs[R.ofd_first_unsent - 1].t, DT_FMT, dt, sizeof dt);
        elem("DT", dt);
    }
    end();
    if (R.ofd_up) R.ofd_first_unsent = R.ndocs + 1;
}

/* GetFNSt: the fiscal storage's state. Its life ends 36 months after registration. */
static void c_getfnst(void)
{
    time_t now = reg_now(), until;
    struct tm tm;
    char thru[16], cdt[32], date[32];
    localtime_r(&R.docs[0].t, &tm);
    tm.tm_mon += 36;
    tm.tm_isdst = -1;
    until = mktime(&tm);
    fmt_time(until, "%Y-%m-%d", thru, sizeof thru);
    fmt_time(until, DT_FMT, cdt, sizeof cdt);
    fmt_time(now, DT_FMT, date, sizeof date);
    ans(0, 0);
    elem("p1041", FN_NUMBER);
    body(); put("<p1190 NUM=\"" FFD_CODE "\">1.2</p1190>");
    put("<LPhase NUM=\"3\">фискальный режим</LPhase>");
    putf("<VALID THRU=\"%s\" LAST=\"%s\">%ld</VALID>", thru, thru, (long)((until - now) / 86400));
    elem_u("ShState", R.shift_open ? (shift_expired() ? 9 : 1) : 0);
    elem("CDT", cdt);
    elem("AFlag", "0");
    elem("DATE", date);
    elem_u("FDN", R.ndocs);
    elem("Code", "0");
    elem("CMD", R.last_cmd);
    end();
}

/* GetFDocFull FD: prints an archived document (FD 0xFFFFFFFF: the last one). */
static void c_getfdocfull(void)
{
    unsigned fd = fd_arg();
    if (!fd) { fail(RC_FD_NUMBER); return; }
    ans(0, print_doc(fd)); end();
}

/* Answers a code check (TestMark): p2004, Rezult 1 when a request may follow. */
static void answer_check(const char *why)
{
    ans(0, 0);
    attr("p2004", km_p2004());
    attr("Rezult", R.km_valid ? "1" : "0");
    attr_u("LENGTH", R.km_len);
    attr("Ext", "0");
    if (why) attr("error", why);
    end();
}

/* TestMark p2000 p2003 p2102 p1023 p2108: checks a marking code before sale. */
static void c_testmark(void)
{
    int found;
    const char *why = take_code("p2000", &found);
    if (!found) { fail(RC_MISSING_PARAM); return; }
    answer_check(why);
}

/* AddItemMark p2000 p2003 p2102 p1023 p2108: checks the code of an item about to be sold. */
static void c_additemmark(void)
{
    int found;
    const char *why = take_code("p2000", &found);
    char qty[64];
    long long q;
    if (!found) { fail(RC_MISSING_PARAM); return; }
    if (element("p1023", qty, sizeof qty) && !parse_scaled(qty, 3, &q)) { fail(RC_ITEM_QUANTITY); return; }
    ans(0, 0);
    attr("p2004", km_p2004());
    if (why) attr("error", why);
    end();
}

/* GetTestReqKM p2003 p1023 [p2000]: the answer about the code under check (hex numbers):
 * p2005 2 may be sold / 3 check failed, p2100 code type, p2105 0 processed / 1 refused,
 * p2106 0 checked in the normal way, p2109 0. */
static void c_gettestreqkm(void)
{
    int found;
    const char *why = take_code("p2000", &found);
    if (!found) {
        if (R.km_step < 1) { fail(RC_MARK_SEQUENCE); return; }
        why = R.km_valid ? NULL : "код маркировки не прошел проверку";
    }
    R.km_step = 2;
    ans(0, 0);
    attr("Ext", "0");
    attr("p2005", R.km_valid ? "2" : "3");
    attr_u("p2100", km_type(R.km, R.km_len));
    attr("p2105", R.km_valid ? "0" : "1");
    attr("p2106", "0");
    attr("p2109", "0");
    if (why) attr("error", why);
    end();
}

/* SaveItemMark: accepts the answer about the requested code. */
static void c_saveitemmark(void)
{
    if (R.km_step < 2) { fail(RC_MARK_SEQUENCE); return; }
    R.km_step = 3;
    ans(0, 0); attr("p2106", "0"); end();
}

/* AddItemMarkA p2007{p2000 p2110}: attaches the checked and saved code to the next item. */
static void c_additemmarka(void)
{
    char hex[600], state[16];
    unsigned char code[256];
    size_t n;
    int r;
    if ((r = items_allowed())) { fail(r); return; }
    if (!element("p2000", hex, sizeof hex) || !element("p2110", state, sizeof state)) { fail(RC_MISSING_PARAM); return; }
    {   /* the same code as checked, in hex or as text */
        const char *t = trim(hex);
        int same = hex_decode(t, code, sizeof code, &n) && n == R.km_len && memcmp(code, R.km, n) == 0;
        if (!same) { n = raw_code(t, code, sizeof code); same = n == R.km_len && memcmp(code, R.km, n) == 0; }
        if (R.km_step < 1 || !same) { fail(RC_MARK_UNCHECKED); return; }
    }
    if (R.km_step < 3) { fail(RC_MARK_SEQUENCE); return; }
    if (!R.km_valid) { fail(RC_BAD_DATA); return; }
    {
        long long s;
        if (!parse_scaled(state, 0, &s) || s < 1 || s > 255) { fail(RC_BAD_PARAM); return; }
    }
    R.mark_ready = 1;
    fail(0);
}

/* GetVerKKT: the firmware's identity. */
static void c_getverkkt(void)
{
    char crc[16];
    snprintf(crc, sizeof crc, "%08X", crc32(FW_VERSION));
    ans(0, 0);
    attr("NAME", "1");
    elem("ID", DEVICE_ID);
    elem("MODEL", "130");
    elem("VER", FW_VERSION);
    elem("CRC32", crc);
    end();
}

static const struct { const char *name; void (*run)(void); } COMMANDS[] = {
    {"GetDT", c_getdt},           {"SetDT", c_setdt},               {"GetShStat", c_getshstat},
    {"GetFNStat", c_getfnstat},   {"GetDocStat", c_getdocstat},     {"RParam", c_rparam},
    {"OpenCdrw", c_opencdrw},     {"CntrlCdrw", c_cntrlcdrw},       {"SetCashier", c_setcashier},
    {"Setup", c_setup},           {"OpenShift", c_openshift},       {"CloseShift", c_closeshift},
    {"SCh", c_sch},               {"OCh", c_och},                   {"ECh", c_ech},
    {"CCh", c_cch},               {"FCh", c_fch},                   {"AddTXT", c_addtxt},
    {"AddItem", c_additem},       {"AddDR", c_adddr},               {"CancelFD", c_cancelfd},
    {"CRep", c_crep},             {"SNonFD", c_snonfd},             {"ENonFD", c_enonfd},
    {"SCorB", c_scorb},           {"ECorB", c_ecorb},               {"GetPrnSt", c_getprnst},
    {"Print", c_print},           {"GetOFDSt", c_getofdst},         {"AddBC", c_addbc},
    {"GetFNSt", c_getfnst},       {"GetFDocFull", c_getfdocfull},   {"GetTestReqKM", c_gettestreqkm},
    {"TestMark", c_testmark},     {"AddItemMark", c_additemmark},   {"SaveItemMark", c_saveitemmark},
    {"AddItemMarkA", c_additemmarka}, {"GetVerKKT", c_getverkkt},
};

/* ---------------------------------------------------------------------------------------------
 * Creation and the two entry points
 * ------------------------------------------------------------------------------------------- */

/* The register as it leaves registration: registered a month before it is first reached, shift
 * closed, settings at their defaults, clock at the machine's time. */
static void create(void)
{
    time_t now = time(NULL);
    struct tm tm;
    long off;
    memset(&R, 0, sizeof R);
    R.created = 1;
    R.p1062 = 1;
    R.ofd_up = 1;
    add_fd(FT_REG, now - 30L * 86400, 0, 0);
    R.ofd_first_unsent = 2; /* the registration report was confirmed long ago */
    R.line = 1; R.cut = 1; R.qr = 1;
    localtime_r(&now, &tm);
    off = tm.tm_gmtoff / 3600; /* the machine's zone when the plugin's TimeZone enum has it */
    R.tz = (off == 0 || (off >= 2 && off <= 12)) ? (int)off : 3;
}

/* Reads a whole-number environment variable; 0 unset, 1 read, -1 malformed. */
static int env_long(const char *name, long lo, long hi, long *v)
{
    const char *s = getenv(name);
    char *end;
    if (!s || !*s) return 0;
    *v = strtol(s, &end, 10);
    return (*end == '\0' && *v >= lo && *v <= hi) ? 1 : -1;
}

static int reply(const char *text, char *response, int *responseLength, int rc)
{
    if (response && responseLength && *responseLength > 0) {
        snprintf(response, (size_t)*responseLength, "%s", text);
        *responseLength = (int)strlen(response);
    }
    return rc;
}

int initialize_id(int id, int port, char *response, int *responseLength)
{
    static const struct { const char *name; long lo, hi; } ENV[] = {
        {"SPARK_STUB_PORT", 1, 65535},          {"SPARK_STUB_PAPER", 0, 1},
        {"SPARK_STUB_PAPER_NEAR_END", 0, 1},    {"SPARK_STUB_COVER", 0, 1},
        {"SPARK_STUB_CLOCK_LAG_MIN", -525600, 525600}, {"SPARK_STUB_OFD", 0, 1},
        {"SPARK_STUB_TAX_SYSTEMS", 1, 63},      {"SPARK_STUB_PRINT_FAULTS", 0, 9}};
    long v[8];
    int got[8], i, rc, reg_port;
    char msg[256] = "";

    pthread_mutex_lock(&LOCK);
    if (!R.created) create();
    for (i = 0; i < 8 && !*msg; i++) {
        got[i] = env_long(ENV[i].name, ENV[i].lo, ENV[i].hi, &v[i]);
        if (got[i] < 0)
            snprintf(msg, sizeof msg, "%s='%s' is not a whole number in %ld..%ld", ENV[i].name,
                     getenv(ENV[i].name), ENV[i].lo, ENV[i].hi);
    }
    reg_port = (!*msg && got[0]) ? (int)v[0] : DEFAULT_PORT;
    if (!*msg && port != reg_port)
        snprintf(msg, sizeof msg,
                 "no fiscal register answers on port %d (the stand-in register is on port %d, set by SPARK_STUB_PORT)",
                 port, reg_port);
    if (*msg) { /* refused: the connection is gone for every id */
        R.nids = 0;
        rc = reply(msg, response, responseLength, 1);
        pthread_mutex_unlock(&LOCK);
        return rc;
    }
    R.paper = got[1] ? (int)v[1] : 1;
    R.near_end = got[2] ? (int)v[2] : 0;
    R.cover = got[3] ? (int)v[3] : 0;
    if (got[4]) R.clock_offset = -v[4] * 60;
    R.ofd_up = got[5] ? (int)v[5] : 1;
    R.p1062 = got[6] ? (unsigned)v[6] : 1;
    R.print_faults = got[7] ? (int)v[7] : 0;
    for (i = 0; i < R.nids && R.ids[i] != id; i++) {}
    if (i == R.nids && R.nids < (int)(sizeof R.ids / sizeof R.ids[0])) R.ids[R.nids++] = id;
    rc = reply("", response, responseLength, 0);
    pthread_mutex_unlock(&LOCK);
    return rc;
}

int request_id(int id, const char *command, int code, char *response, int *responseLength)
{
    int i, cap = responseLength ? *responseLength : 0;
    (void)code;
    pthread_mutex_lock(&LOCK);
    for (i = 0; i < R.nids && R.ids[i] != id; i++) {}
    if (i == R.nids) { /* not initialized on this id: the plugin initializes and tries again */
        pthread_mutex_unlock(&LOCK);
        return reply("ERR_WAITING_INIT", response, responseLength, 1);
    }
    REQ = command ? command : "";
    if (!parse_root()) {
        snprintf(ROOT, sizeof ROOT, "Error");
        fail(RC_UNKNOWN_COMMAND);
    } else {
        size_t k;
        for (k = 0; k < sizeof COMMANDS / sizeof COMMANDS[0]; k++)
            if (strcmp(COMMANDS[k].name, ROOT) == 0) break;
        if (k < sizeof COMMANDS / sizeof COMMANDS[0]) COMMANDS[k].run();
        else fail(RC_UNKNOWN_COMMAND);
        snprintf(R.last_cmd, sizeof R.last_cmd, "%s", ROOT);
    }
    if (O.overflow || !response || O.n + 1 > (size_t)cap) {
        char msg[128];
        int rc;
        snprintf(msg, sizeof msg, "the %zu-byte answer does not fit the %d-byte response buffer", O.n, cap);
        rc = reply(msg, response, responseLength, 2);
        pthread_mutex_unlock(&LOCK);
        return rc;
    }
    memcpy(response, O.b, O.n + 1);
    *responseLength = (int)O.n;
    pthread_mutex_unlock(&LOCK);
    return 0;
}
