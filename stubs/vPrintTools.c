/*
 * Stand-in for vPrintTools.dll, the maker's native device, driver and spooler tools. It keeps its
 * state in the folder named by the environment variable VPRINTTOOLS_STATE, one text file each,
 * fields separated by tabs:
 *   usb        input: the USB printers attached, "location, IEEE 1284 device ID, parent ID";
 *              each is also listed as printer port USB00n with device ID
 *              USBPRINT\QUANOTRA<MDL>\<parent>
 *   bluetooth  input: the Bluetooth devices in range, "11:22:33:44:55:66, name"
 *   printers   the Windows printers, "name, port, driver name" (AddWinPnt, RemoveWinPnt)
 *   ports      the printer ports, "name, IP, TCP port" (AddNetPort, RemoveNetPort)
 *   driver     the folder the Windows printer driver was installed from (InstallWinPntDrv)
 *   drivers/   the driver install folder that GetInstallPath gives, with its "3" subfolder
 * InstallDevice creates a root device ROOT\PORTS\NNNN in Mono's registry store
 * (MONO_REGISTRY_PATH) with HardwareID, FriendlyName and "Device Parameters\PortName" COMn, and
 * RemovePrinter removes it. Strings cross as UTF-16, but for NextEnumPrinter's device ID (ANSI).
 */
#define _XOPEN_SOURCE 700
#include <ctype.h>
#include <dirent.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar;
#define FIELD 260
#define NFIELDS 3
typedef char fields[NFIELDS][FIELD];

static char g_error[FIELD] = "";
static int g_printer, g_port, g_winpnt, g_pntport, g_bth;

static void set_error(const char *msg)
{
    snprintf(g_error, sizeof g_error, "%s", msg);
}

/* UTF-8 to UTF-16 (Basic Multilingual Plane) into a buffer of 260 characters. */
static void put_w(wchar *dst, const char *src)
{
    const unsigned char *s = (const unsigned char *)src;
    int n = 0;
    while (*s && n < FIELD - 1)
    {
        unsigned c = *s++;
        if (c >= 0xE0 && s[0] && s[1])
        {
            c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F);
            s += 2;
        }
        else if (c >= 0xC0 && s[0])
            c = ((c & 0x1F) << 6) | (*s++ & 0x3F);
        dst[n++] = (wchar)c;
    }
    dst[n] = 0;
}

/* UTF-16 to UTF-8. */
static void get_w(char *dst, size_t size, const wchar *src)
{
    size_t n = 0;
    for (; *src && n + 4 < size; src++)
    {
        unsigned c = *src;
        if (c < 0x80)
            dst[n++] = (char)c;
        else if (c < 0x800)
        {
            dst[n++] = (char)(0xC0 | (c >> 6));
            dst[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            dst[n++] = (char)(0xE0 | (c >> 12));
            dst[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            dst[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    dst[n] = 0;
}

static const char *state_file(const char *name)
{
    static char path[4][1024];
    static int next;
    const char *state = getenv("VPRINTTOOLS_STATE");
    char *p = path[next++ & 3];
    snprintf(p, 1024, "%s/%s", state ? state : ".", name);
    return p;
}

/* Reads the index-th non-empty line of a state file into its tab-separated fields. */
static int read_line(const char *name, int index, fields f)
{
    char line[NFIELDS * FIELD];
    FILE *fp = fopen(state_file(name), "r");
    int found = 0;
    if (fp == NULL)
        return 0;
    while (!found && fgets(line, sizeof line, fp) != NULL)
    {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == 0 || index-- > 0)
            continue;
        char *s = line;
        for (int i = 0; i < NFIELDS; i++)
        {
            size_t len = strcspn(s, "\t");
            snprintf(f[i], FIELD, "%.*s", (int)len, s);
            s += s[len] ? len + 1 : len;
        }
        found = 1;
    }
    fclose(fp);
    return found;
}

/* The line whose first field is key, or -1. */
static int find_line(const char *name, const char *key, fields f)
{
    for (int i = 0; read_line(name, i, f); i++)
        if (strcmp(f[0], key) == 0)
            return i;
    return -1;
}

static int append_line(const char *name, const char *a, const char *b, const char *c)
{
    FILE *fp = fopen(state_file(name), "a");
    if (fp == NULL)
        return 0;
    fprintf(fp, "%s\t%s\t%s\n", a, b, c);
    return fclose(fp) == 0;
}

/* Drops every line whose first field is key. */
static int remove_line(const char *name, const char *key)
{
    fields f;
    char tmp[1100];
    int removed = 0;
    snprintf(tmp, sizeof tmp, "%s.new", state_file(name));
    FILE *out = fopen(tmp, "w");
    if (out == NULL)
        return 0;
    for (int i = 0; read_line(name, i, f); i++)
    {
        if (strcmp(f[0], key) == 0)
            removed = 1;
        else
            fprintf(out, "%s\t%s\t%s\n", f[0], f[1], f[2]);
    }
    fclose(out);
    return rename(tmp, state_file(name)) == 0 && removed;
}

/* The USB printer port of attached printer index: its name and device ID. */
static int usb_port(int index, char *name, char *devid)
{
    fields f;
    if (!read_line("usb", index, f))
        return 0;
    char model[FIELD] = "";
    const char *mdl = strstr(f[1], "MDL:");
    if (mdl != NULL)
        snprintf(model, sizeof model, "%.*s", (int)strcspn(mdl + 4, ";"), mdl + 4);
    sprintf(name, "USB%03d", index + 1);
    snprintf(devid, FIELD, "USBPRINT\\QUANOTRA%.64s\\%.160s", model, f[2]);
    return 1;
}

static int port_exists(const char *port)
{
    fields f;
    char name[FIELD], devid[FIELD];
    if (find_line("ports", port, f) >= 0)
        return 1;
    for (int i = 0; usb_port(i, name, devid); i++)
        if (strcmp(name, port) == 0)
            return 1;
    return 0;
}

int Init(void)
{
    if (getenv("VPRINTTOOLS_STATE") == NULL)
    {
        set_error("VPRINTTOOLS_STATE is not set");
        return 0;
    }
    return 1;
}

int Deinit(void) { return 1; }
int InitBth(void) { return 1; }
int DeinitBth(void) { return 1; }

void GetErrorReason(wchar *reason)
{
    put_w(reason, g_error);
}

int GetInstallPath(wchar *path)
{
    const char *dir = state_file("drivers");
    char sub[1100];
    snprintf(sub, sizeof sub, "%s/3", dir);
    mkdir(dir, 0755);
    mkdir(sub, 0755);
    put_w(path, dir);
    return 1;
}

int BeginEnumPrinter(void) { g_printer = 0; return 1; }
void EndEnumPrinter(void) {}

int NextEnumPrinter(wchar *path, char *id, wchar *location, wchar *parent)
{
    fields f;
    char text[FIELD];
    if (!read_line("usb", g_printer, f))
        return 0;
    snprintf(text, sizeof text, "USB\\PRINTER\\%d", ++g_printer);
    put_w(path, text);
    snprintf(id, FIELD, "%s", f[1]);
    put_w(location, f[0]);
    put_w(parent, f[2]);
    return 1;
}

int BeginEnumPort(void) { g_port = 0; return 1; }
void EndEnumPort(void) {}

int NextEnumPort(wchar *devid, wchar *port)
{
    char name[FIELD], id[FIELD];
    if (!usb_port(g_port++, name, id))
        return 0;
    put_w(devid, id);
    put_w(port, name);
    return 1;
}

int BeginEnumWinPnt(void) { g_winpnt = 0; return 1; }
void EndEnumWinPnt(void) {}

int NextEnumWinPnt(wchar *name, wchar *port, wchar *driver)
{
    fields f;
    if (!read_line("printers", g_winpnt++, f))
        return 0;
    put_w(name, f[0]);
    put_w(port, f[1]);
    put_w(driver, f[2]);
    return 1;
}

int BeginEnumPntPort(void) { g_pntport = 0; return 1; }
void EndEnumPntPort(void) {}

/* The ports of the "ports" file, then the USB ports of the attached printers. */
int NextEnumPntPort(wchar *port)
{
    fields f;
    char name[FIELD], devid[FIELD];
    int index = g_pntport++;
    if (read_line("ports", index, f))
    {
        put_w(port, f[0]);
        return 1;
    }
    int files = 0;
    while (read_line("ports", files, f))
        files++;
    if (!usb_port(index - files, name, devid))
        return 0;
    put_w(port, name);
    return 1;
}

int GetPortIP(const wchar *port, wchar *ip)
{
    fields f;
    char name[FIELD];
    get_w(name, sizeof name, port);
    if (find_line("ports", name, f) < 0 || f[1][0] == 0)
        return 0;
    put_w(ip, f[1]);
    return 1;
}

int InstallWinPntDrv(const wchar *path)
{
    char dir[FIELD * 3];
    struct stat st;
    get_w(dir, sizeof dir, path);
    for (char *c = dir; *c; c++)
        if (*c == '\\')
            *c = '/';
    if (stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
    {
        set_error("driver folder not found");
        return 0;
    }
    FILE *fp = fopen(state_file("driver"), "w");
    if (fp == NULL)
        return 0;
    fprintf(fp, "%s\n", dir);
    return fclose(fp) == 0;
}

int GetWinPntDrv(wchar *environment)
{
    if (access(state_file("driver"), F_OK) != 0)
    {
        set_error("the printer driver is not installed");
        return 0;
    }
    put_w(environment, "Windows x64");
    return 1;
}

/* A new port must not exist yet; an existing one is pointed at the new address. */
int AddNetPort(const wchar *portname, const wchar *ip, uint32_t port, int newPort)
{
    fields f;
    char name[FIELD], addr[FIELD], number[16];
    get_w(name, sizeof name, portname);
    get_w(addr, sizeof addr, ip);
    int exists = find_line("ports", name, f) >= 0;
    if (exists == (newPort != 0))
    {
        set_error(newPort ? "the port already exists" : "the port does not exist");
        return 0;
    }
    if (exists)
        remove_line("ports", name);
    snprintf(number, sizeof number, "%u", port);
    return append_line("ports", name, addr, number);
}

/* The driver must be installed, the name free and the port known; Result is not written. */
int AddWinPnt(const wchar *printerName, const wchar *portName, void *result)
{
    fields f;
    char name[FIELD], port[FIELD];
    get_w(name, sizeof name, printerName);
    get_w(port, sizeof port, portName);
    if (access(state_file("driver"), F_OK) != 0)
        set_error("the printer driver is not installed");
    else if (find_line("printers", name, f) >= 0)
        set_error("the printer already exists");
    else if (!port_exists(port))
        set_error("the port does not exist");
    else
        return append_line("printers", name, port, "Quanotra Printer");
    return 0;
}

int RemoveWinPnt(const wchar *printerName)
{
    char name[FIELD];
    get_w(name, sizeof name, printerName);
    return remove_line("printers", name);
}

/* A port that a printer still uses stays. */
int RemoveNetPort(const wchar *portName)
{
    fields f;
    char name[FIELD];
    get_w(name, sizeof name, portName);
    for (int i = 0; read_line("printers", i, f); i++)
        if (strcmp(f[1], name) == 0)
        {
            set_error("the port is in use");
            return 0;
        }
    return remove_line("ports", name);
}

int BthBeginScan(void)
{
    fields f;
    g_bth = 0;
    return read_line("bluetooth", 0, f);
}

void BthEndScan(void) {}

/* The address comes last byte first: "11:22:33:44:55:66" gives {0x66, ..., 0x11}. */
int BthNextScan(uint8_t *addr, int *more, wchar *name)
{
    fields f;
    unsigned b[6];
    int ok = read_line("bluetooth", g_bth++, f) &&
             sscanf(f[0], "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) == 6;
    if (ok)
    {
        for (int i = 0; i < 6; i++)
            addr[5 - i] = (uint8_t)b[i];
        put_w(name, f[1]);
    }
    *more = read_line("bluetooth", g_bth, f);
    return ok;
}

/* The folder of a device instance ID such as ROOT\PORTS\0001 in Mono's registry store. */
static void device_dir(char *dir, size_t size, const char *instance)
{
    const char *reg = getenv("MONO_REGISTRY_PATH");
    char base[1024];
    if (reg == NULL)
        snprintf(base, sizeof base, "%s/.mono/registry", getenv("HOME"));
    else
        snprintf(base, sizeof base, "%s", reg);
    int n = snprintf(dir, size, "%s/LocalMachine/system/currentcontrolset/enum/", base);
    for (const char *c = instance; *c && (size_t)n + 1 < size; c++)
        dir[n++] = *c == '\\' ? '/' : (char)tolower((unsigned char)*c);
    dir[n] = 0;
}

static int mkdirs(char *path)
{
    for (char *c = path + 1; *c; c++)
        if (*c == '/')
        {
            *c = 0;
            mkdir(path, 0755);
            *c = '/';
        }
    return mkdir(path, 0755) == 0;
}

/* True when a device under the ROOT keys has PortName COMn. */
static int com_in_use(int n)
{
    static const char *roots[] = { "ROOT\\PORTS", "ROOT\\BLUETOOTH", "ROOT\\USB" };
    char dir[1024], file[1400], value[64], text[4096];
    snprintf(value, sizeof value, "type=\"string\">COM%d<", n);
    for (int r = 0; r < 3; r++)
    {
        device_dir(dir, sizeof dir, roots[r]);
        DIR *d = opendir(dir);
        struct dirent *e;
        while (d != NULL && (e = readdir(d)) != NULL)
        {
            snprintf(file, sizeof file, "%s/%s/device parameters/values.xml", dir, e->d_name);
            FILE *fp = fopen(file, "r");
            if (fp == NULL)
                continue;
            size_t len = fread(text, 1, sizeof text - 1, fp);
            fclose(fp);
            text[len] = 0;
            char *p = strstr(text, "name=\"PortName\"");
            if (p != NULL && strstr(p, value) != NULL)
            {
                closedir(d);
                return 1;
            }
        }
        if (d != NULL)
            closedir(d);
    }
    return 0;
}

int InstallDevice(const wchar *inf, const wchar *hwid, wchar *devicename)
{
    char inf_path[1024], id[FIELD], instance[64], dir[1024], file[1400];
    struct stat st;
    get_w(inf_path, sizeof inf_path, inf);
    get_w(id, sizeof id, hwid);
    for (char *c = inf_path; *c; c++)
        if (*c == '\\')
            *c = '/';
    if (stat(inf_path, &st) != 0)
    {
        set_error("the driver's .inf file was not found");
        return 0;
    }
    int number = 0;
    do
    {
        snprintf(instance, sizeof instance, "ROOT\\PORTS\\%04d", number++);
        device_dir(dir, sizeof dir, instance);
    } while (stat(dir, &st) == 0);
    int com = 3;
    while (com_in_use(com))
        com++;

    snprintf(file, sizeof file, "%s/device parameters", dir);
    mkdirs(file);
    snprintf(file, sizeof file, "%s/values.xml", dir);
    FILE *fp = fopen(file, "w");
    if (fp == NULL)
        return 0;
    fprintf(fp, "<values>\n<value name=\"HardwareID\"\ntype=\"string-array\">\n<string>%s</string>\n</value>\n"
                "<value name=\"FriendlyName\"\ntype=\"string\">Quanotra Virtual Device (COM%d)</value>\n</values>\n",
            id, com);
    fclose(fp);
    snprintf(file, sizeof file, "%s/device parameters/values.xml", dir);
    fp = fopen(file, "w");
    if (fp == NULL)
        return 0;
    fprintf(fp, "<values>\n<value name=\"PortName\"\ntype=\"string\">COM%d</value>\n</values>\n", com);
    fclose(fp);
    put_w(devicename, instance);
    return 1;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    return remove(path);
}

int RemovePrinter(const wchar *hwid, int isLPT, int isKBD)
{
    char instance[FIELD], dir[1024];
    struct stat st;
    get_w(instance, sizeof instance, hwid);
    device_dir(dir, sizeof dir, instance);
    if (stat(dir, &st) != 0)
    {
        set_error("no such device");
        return 0;
    }
    return nftw(dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0;
}

int RestartPrinter(const wchar *hwid, int isLPT, int isKBD)
{
    char instance[FIELD], dir[1024];
    struct stat st;
    get_w(instance, sizeof instance, hwid);
    device_dir(dir, sizeof dir, instance);
    return stat(dir, &st) == 0;
}
