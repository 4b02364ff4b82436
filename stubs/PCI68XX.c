/* Stand-in for PCI68XX.dll, the driver of the PCI68XX CAN card, for machines without the card.
   One card, device 0, with channels 0 and 1. A sent frame is echoed into the same channel's
   receive buffer, as a bus would echo it. Each function returns 1 when done and 0 when refused. */
#include <string.h>

#define FRAMES 64

static int opened;
static struct { int ready, count; unsigned char frames[FRAMES][16]; } can[2];

static int valid(int dev, int ch) { return opened && dev == 0 && ch >= 0 && ch <= 1; }

int PCI68XX_OpenDevice(int dev) { if (dev != 0) return 0; opened = 1; return 1; }

int PCI68XX_CloseDevice(int dev)
{
    if (!valid(dev, 0)) return 0;
    opened = can[0].ready = can[1].ready = 0;
    return 1;
}

/* config: three ints (AccCode, AccMask, Reserved), then Filter, Timing0, Timing1 and Mode bytes. */
int PCI68XX_InitCan(int dev, int ch, const void *config)
{
    if (!valid(dev, ch)) return 0;
    can[ch].ready = 1;
    can[ch].count = 0;
    return 1;
}

int PCI68XX_GetReceiveNum(int dev, int ch) { return valid(dev, ch) ? can[ch].count : 0; }

int PCI68XX_ClearBuffer(int dev, int ch)
{
    if (!valid(dev, ch)) return 0;
    can[ch].count = 0;
    return 1;
}

int PCI68XX_ResetCan(int dev, int ch)
{
    if (!valid(dev, ch)) return 0;
    can[ch].ready = can[ch].count = 0;
    return 1;
}

int PCI68XX_Transmit(int dev, int ch, const unsigned char *frame)
{
    if (!valid(dev, ch) || !can[ch].ready || can[ch].count == FRAMES) return 0;
    memcpy(can[ch].frames[can[ch].count++], frame, 16);
    return 1;
}

int PCI68XX_Receive(int dev, int ch, unsigned char *buffer, int length, int WaitTime)
{
    int n;
    if (!valid(dev, ch)) return 0;
    n = length < can[ch].count ? length : can[ch].count;
    memcpy(buffer, can[ch].frames, n * 16);
    can[ch].count -= n;
    memmove(can[ch].frames, can[ch].frames[n], can[ch].count * 16);
    return n;
}
