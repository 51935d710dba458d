/* Stand-in for FTDI's D2XX driver (ftd2xx.dll) and one FT245RL, for machines without either.
 * It is not the driver and rebuilds no device: it exports just the seven calls that
 * src/Program.cs imports. The device is plugged in while the environment variable FT245RL_PINS
 * names a file; FT_GetBitMode reads that file's first number (as %i reads it: 0x5A or 90) as
 * the pin byte on every call, so writing another number into the file changes the pins.
 * Once FT_Close has closed the handle, reads fail as they do on a closed D2XX handle. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define FT_OK 0u
#define FT_INVALID_HANDLE 1u
#define FT_DEVICE_NOT_FOUND 2u
#define FT_IO_ERROR 4u

static int device; /* 1 while the handle is open */

uint32_t FT_CreateDeviceInfoList(uint32_t *numDevs)
{
    *numDevs = getenv("FT245RL_PINS") != NULL ? 1 : 0;
    return FT_OK;
}

uint32_t FT_Open(int deviceIndex, void **handle)
{
    if (deviceIndex != 0 || getenv("FT245RL_PINS") == NULL) return FT_DEVICE_NOT_FOUND;
    device = 1;
    *handle = &device;
    return FT_OK;
}

uint32_t FT_Close(void *handle) { (void)handle; device = 0; return FT_OK; }

uint32_t FT_SetBaudRate(void *handle, uint32_t baudRate) { (void)handle; (void)baudRate; return FT_OK; }

uint32_t FT_SetBitMode(void *handle, unsigned char mask, unsigned char mode)
{
    (void)handle; (void)mask; (void)mode;
    return FT_OK;
}

uint32_t FT_SetLatencyTimer(void *handle, unsigned char latency) { (void)handle; (void)latency; return FT_OK; }

uint32_t FT_GetBitMode(void *handle, unsigned char *pinState)
{
    if (!device) return FT_INVALID_HANDLE;
    const char *path = getenv("FT245RL_PINS");
    FILE *f = path != NULL ? fopen(path, "r") : NULL;
    int pins;
    int read;
    (void)handle;
    if (f == NULL) return FT_IO_ERROR;
    read = fscanf(f, "%i", &pins);
    fclose(f);
    if (read != 1) return FT_IO_ERROR;
    *pinState = (unsigned char)pins;
    return FT_OK;
}
