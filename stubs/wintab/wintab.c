/* A stand-in for the Wintab tablet driver interface (wintab32), written for this project, not the driver's code.
 * It reports one pen whose normal pressure (axis 0..1023) is read from UVPAINT_PEN_PRESSURE (0..1);
 * with the variable unset there is no device. Only the calls UVPaint's Tablet makes are here. */
#include <stdlib.h>
#include <string.h>

#define WTI_DEFCONTEXT 3
#define WTI_DEVICES 100
#define DVC_NPRESSURE 15
#define PK_NORMAL_PRESSURE 0x0400
#define MAX_PRESSURE 1023

typedef unsigned int UINT;

/* LOGCONTEXTW: 40 WCHARs of name, then 32-bit fields; 212 bytes. */
typedef struct
{
    unsigned short name[40];
    UINT options, status, locks, msgBase, device, pktRate, pktData, pktMode, moveMask, btnDnMask, btnUpMask;
    int inOrg[3], inExt[3], outOrg[3], outExt[3];
    UINT sens[3], sysMode;
    int sysOrg[2], sysExt[2];
    UINT sysSens[2];
} LOGCONTEXTW;

typedef struct { int min, max; UINT units, resolution; } AXIS;

static int context;
static UINT serial;

static const char *pen(void) { return getenv("UVPAINT_PEN_PRESSURE"); }

UINT WTInfoW(UINT category, UINT index, void *out)
{
    if (category == WTI_DEFCONTEXT)
    {
        if (out)
        {
            LOGCONTEXTW c = { 0 };
            c.pktData = c.moveMask = 0xFFFF;
            memcpy(out, &c, sizeof c);
        }
        return sizeof(LOGCONTEXTW);
    }
    if (category == WTI_DEVICES && index == DVC_NPRESSURE)
    {
        if (!pen()) return 0;
        AXIS a = { 0, MAX_PRESSURE, 0, 0 };
        if (out) memcpy(out, &a, sizeof a);
        return sizeof a;
    }
    return category == 0 ? sizeof(LOGCONTEXTW) : 0;
}

/* Packs normal pressure only, so a context asking for anything else is refused. */
void *WTOpenW(void *window, LOGCONTEXTW *c, int enable)
{
    return pen() && c->pktData == PK_NORMAL_PRESSURE ? &context : 0;
}

int WTClose(void *ctx) { return ctx == &context; }

/* The pen reports continually: every look at the queue finds one fresh packet. */
int WTQueuePacketsEx(void *ctx, UINT *oldest, UINT *newest)
{
    if (ctx != &context || !pen()) return 0;
    *oldest = *newest = ++serial;
    return 1;
}

int WTPacket(void *ctx, UINT wanted, void *packet)
{
    if (ctx != &context || wanted != serial || !pen()) return 0;
    double p = atof(pen());
    *(UINT *)packet = (UINT)((p < 0 ? 0 : p > 1 ? 1 : p) * MAX_PRESSURE + 0.5);
    return 1;
}
