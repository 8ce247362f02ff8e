/* Stand-in for the reader's maker's ZK_RFID108.dll and the USB UHF RFID reader behind it, which
   can't be had here. Built into libZK_RFID108.so, which Mono loads for DllImport("ZK_RFID108.dll").
   A reader answers on the COM numbers listed in ZK_STUB_PORTS (say 4,7). Inventory_G2 reports the
   EPCs listed one a line, in hex, in the file named by ZK_STUB_TAGS, read again on every call.
   It also exports kernel32's SetDllDirectory, which has nothing to do here. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define OK 0
#define NO_TAG 0xFB
#define NO_READER 0x30
#define NOT_OPEN 0x35
#define MAX_PORT 256

static int open_ports[MAX_PORT];
static unsigned char power = 30;

static int listed(int port)
{
    const char *p = getenv("ZK_STUB_PORTS");
    char *end;
    while (p && *p) {
        if (strtol(p, &end, 10) == port && end != p) return 1;
        p = *end ? end + 1 : end;
    }
    return 0;
}

static int is_open(int handle)
{
    return handle > 0 && handle < MAX_PORT && open_ports[handle];
}

int SetDllDirectory(const void *path) { (void)path; return 1; }

int OpenComPort(int port, unsigned char *adr, unsigned char baud, int *handle)
{
    (void)adr; (void)baud;
    if (port <= 0 || port >= MAX_PORT || !listed(port) || open_ports[port]) return NO_READER;
    open_ports[port] = 1;
    *handle = port;
    return OK;
}

int CloseSpecComPort(int handle)
{
    if (!is_open(handle)) return NOT_OPEN;
    open_ports[handle] = 0;
    return OK;
}

int GetReaderInformation(unsigned char *adr, unsigned char *version, unsigned char *type, unsigned char *tr_type,
                         unsigned char *max_fre, unsigned char *min_fre, unsigned char *power_dbm,
                         unsigned char *scan_time, int handle)
{
    (void)adr;
    if (!is_open(handle)) return NOT_OPEN;
    version[0] = 3; version[1] = 63;
    *type = 9;
    tr_type[0] = 0; tr_type[1] = 0;
    *max_fre = 0x3E; *min_fre = 0;
    *power_dbm = power;
    *scan_time = 10;
    return OK;
}

int SetPowerDbm(unsigned char *adr, unsigned char power_dbm, int handle)
{
    (void)adr;
    if (!is_open(handle)) return NOT_OPEN;
    power = power_dbm;
    return OK;
}

/* Writes each EPC as its length byte and its bytes, at most 255 EPCs of at most 255 bytes. */
int Inventory_G2(unsigned char *adr, unsigned char adr_tid, unsigned char len_tid, unsigned char tid_flag,
                 unsigned char *out, int *total_len, int *card_num, int handle)
{
    const char *name = getenv("ZK_STUB_TAGS");
    FILE *f;
    char line[600];
    unsigned int byte;
    (void)adr; (void)adr_tid; (void)len_tid; (void)tid_flag;
    if (!is_open(handle)) return NOT_OPEN;
    f = name ? fopen(name, "r") : NULL;
    *total_len = 0;
    *card_num = 0;
    while (f && *card_num < 255 && fgets(line, sizeof line, f)) {
        unsigned char *entry = out + *total_len;
        int len = 0;
        for (char *p = line; len < 255 && isxdigit(p[0]) && isxdigit(p[1]) && sscanf(p, "%2x", &byte) == 1; p += 2)
            entry[1 + len++] = (unsigned char)byte;
        if (len == 0) continue;
        entry[0] = (unsigned char)len;
        *total_len += len + 1;
        (*card_num)++;
    }
    if (f) fclose(f);
    return *card_num ? 1 : NO_TAG;
}
