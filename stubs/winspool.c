/* Stand-in for Windows' winspool.drv on this machine: only the functions that RawPrinterHelper
 * imports, handing the job on to CUPS as raw data. Mono finds it as libwinspool.drv.so.
 * Build: gcc -shared -fPIC -o libwinspool.drv.so winspool.c -lcups */
#include <cups/cups.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *name; int job; } printer_t;
typedef struct { char *pDocName, *pOutputFile, *pDataType; } DOCINFOA;

int OpenPrinterA(const char *name, printer_t **handle, void *defaults)
{
    cups_dest_t *dest = name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
    *handle = NULL;
    if (!dest)
        return 0;
    cupsFreeDests(1, dest);
    *handle = calloc(1, sizeof(printer_t));
    (*handle)->name = strdup(name);
    return 1;
}

int StartDocPrinterA(printer_t *p, int level, DOCINFOA *di)
{
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, di->pDocName, 0, NULL);
    return p->job > 0 ? p->job : 0;
}

int StartPagePrinter(printer_t *p)
{
    return cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, "raw", CUPS_FORMAT_RAW, 1) == HTTP_STATUS_CONTINUE;
}

int WritePrinter(printer_t *p, const char *bytes, int count, int *written)
{
    *written = cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, count) == HTTP_STATUS_CONTINUE ? count : 0;
    return *written == count;
}

int EndPagePrinter(printer_t *p)
{
    return 1;
}

int EndDocPrinter(printer_t *p)
{
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name) == IPP_STATUS_OK;
}

int ClosePrinter(printer_t *p)
{
    free(p->name);
    free(p);
    return 1;
}
