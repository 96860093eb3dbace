/*
 * Stand-in for Windows' print spooler (winspool.drv), for running AddPort64 under Mono on Linux.
 * It is not a spooler: it holds only the four calls that Main.cs declares, keeps its monitors and
 * ports as keys in Mono's registry (the folders under MONO_REGISTRY_PATH), and appends one line a
 * call to spooler.log in the current folder, which stands for the Windows system folder.
 * Build: gcc -shared -fPIC -o libwinspool.drv.so winspool.c
 */
#include <ctype.h>
#include <errno.h>
#include <iconv.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183

/* Main.MONITOR_INFO_2: CharSet.Auto strings arrive as UTF-8. */
typedef struct {
    char *pName;
    char *pEnvironment;
    char *pDLLName;
} MONITOR_INFO_2;

/* Main.GR_PORT_DATA_1 and its parts, field by field; WCHAR buffers are UTF-16. */
typedef struct {
    int16_t wVersion;
    int16_t wHighVersion;
    char szDescription[256 + 1];
    char szSystemStatus[128 + 1];
    int16_t iMaxSockets;
    int16_t iMaxUdpDg;
    void *lpVendorInfo;
} WSADATA;

typedef struct {
    uint32_t ReadIntervalTimeout;
    uint32_t ReadTotalTimeoutMultiplier;
    uint32_t ReadTotalTimeoutConstant;
    uint32_t WriteTotalTimeoutMultiplier;
    uint32_t WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct {
    WSADATA WsaData;
    uint16_t szIPAddress[15 + 1];
    uint32_t dwProtocol;
    uint32_t ConnectTimeout;
    COMMTIMEOUTS Timeout;
    uint32_t dwReadPortNumber;
    uint16_t *lpPrinterName;
    uint32_t dwWritePortNumber;
    uint16_t QueueName[31 + 1];
    int32_t bDataSpooling;
    int32_t bSNMPEnabled;
    uint32_t dwSNMPDeviceIndex;
    uint16_t szSNMPCommunityName[32 + 1];
    uint16_t szHostAddress[58 + 1];
} DVOP_TCPIP;

typedef struct {
    uint16_t szPrefix[15 + 1];
    uint16_t szExtension[15 + 1];
    uint16_t szDir[213 + 1];
    int32_t bUseDefaultFileName;
} DVOP_FILE;

typedef struct {
    uint32_t dwType;
    uint32_t dvopNULL;
    DVOP_FILE dvopFILE;
    DVOP_TCPIP dvopTCPIP;
} PROPDATA;

typedef struct {
    uint16_t szPortName[63 + 1];
    uint32_t dwVersion;
    uint32_t dwObjCode;
    uint32_t cbSize;
    PROPDATA prop;
} GR_PORT_DATA_1;

static void log_line(const char *format, ...)
{
    va_list args;
    FILE *log = fopen("spooler.log", "a");

    if (log == NULL)
        return;
    va_start(args, format);
    vfprintf(log, format, args);
    va_end(args);
    fputc('\n', log);
    fclose(log);
}

/* UTF-16 up to its terminator or the buffer's end (what follows the terminator is not zeroed). */
static void to_utf8(const uint16_t *text, size_t length, char *out, size_t size)
{
    size_t count = 0;
    char *in = (char *)text;
    size_t in_left;
    size_t out_left = size - 1;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");

    while (count < length && text[count] != 0)
        count++;
    in_left = count * 2;
    iconv(cd, &in, &in_left, &out, &out_left);
    *out = '\0';
    iconv_close(cd);
}

/* Appends a subkey's folder to a key's; Mono keeps key names lower-cased. */
static void append_key(char *path, size_t size, const char *name)
{
    size_t start = strlen(path);

    snprintf(path + start, size - start, "/%s", name);
    for (; path[start] != '\0'; start++)
        path[start] = tolower((unsigned char)path[start]);
}

/* The folder of the monitor's key. */
static void monitor_key(const char *name, char *path, size_t size)
{
    const char *root = getenv("MONO_REGISTRY_PATH");

    snprintf(path, size, "%s/LocalMachine/system/currentcontrolset/control/print/monitors",
             root ? root : ".");
    append_key(path, size, name);
}

static int is_folder(const char *path)
{
    struct stat info;
    return stat(path, &info) == 0 && S_ISDIR(info.st_mode);
}

int AddMonitor(const char *pName, uint32_t Level, MONITOR_INFO_2 *pMonitors)
{
    struct stat info;
    char path[4096];
    char *slash;

    log_line("AddMonitor %s %s", pMonitors->pName, pMonitors->pDLLName);
    if (Level != 2 || stat(pMonitors->pDLLName, &info) != 0 || !S_ISREG(info.st_mode))
        return 0;

    monitor_key(pMonitors->pName, path, sizeof path);
    for (slash = strchr(path + 1, '/'); slash != NULL; slash = strchr(slash + 1, '/')) {
        *slash = '\0';
        mkdir(path, 0755);
        *slash = '/';
    }
    return mkdir(path, 0755) == 0 || errno == EEXIST;
}

int OpenPrinterA(const char *pPrinterName, void **phPrinter, void *pDefault)
{
    const char *prefix = ",XcvMonitor ";
    char path[4096];

    log_line("OpenPrinter %s", pPrinterName);
    if (strncmp(pPrinterName, prefix, strlen(prefix)) != 0)
        return 0;
    monitor_key(pPrinterName + strlen(prefix), path, sizeof path);
    if (!is_folder(path))
        return 0;
    /* The handle is the monitor key's folder. */
    *phPrinter = strdup(path);
    return 1;
}

int32_t XcvDataW(void *hXcv, const uint16_t *pszDataName, void *pInputData, uint32_t cbInputData,
                 void *pOutputData, uint32_t cbOutputData, uint32_t *pcbOutputNeeded,
                 uint32_t *pwdStatus)
{
    const GR_PORT_DATA_1 *data = pInputData;
    const DVOP_TCPIP *tcpip = &data->prop.dvopTCPIP;
    char command[64], port[256], host[256], queue[128];
    char path[4096];

    to_utf8(pszDataName, 63, command, sizeof command);
    *pcbOutputNeeded = 0;
    *pwdStatus = ERROR_INVALID_PARAMETER;
    if (strcmp(command, "AddPort") != 0) {
        log_line("XcvData %s", command);
        return 0;
    }

    to_utf8(data->szPortName, 64, port, sizeof port);
    to_utf8(tcpip->szHostAddress, 59, host, sizeof host);
    to_utf8(tcpip->QueueName, 32, queue, sizeof queue);
    log_line("AddPort %s host=%s protocol=%u port=%u queue=%s", port, host,
             tcpip->dwProtocol, tcpip->dwWritePortNumber, queue);
    if (data->cbSize != cbInputData)
        return 0;

    /* Ports are keys Ports\<port> under the monitor's key. */
    snprintf(path, sizeof path, "%s/ports", (const char *)hXcv);
    mkdir(path, 0755);
    append_key(path, sizeof path, port);
    if (mkdir(path, 0755) != 0) {
        *pwdStatus = ERROR_ALREADY_EXISTS;
        return 0;
    }
    *pwdStatus = 0;
    return 1;
}

int ClosePrinter(void *hPrinter)
{
    log_line("ClosePrinter");
    free(hPrinter);
    return 1;
}
