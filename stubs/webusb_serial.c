/*
 * Stand-in for the board's native library webusb_serial.dll, for a try without the board.
 * It is not the real library: it acts as a board that answers each command with the same text.
 * On Windows, build it as webusb_serial.dll beside the exe with MinGW's gcc of the program's
 * bitness: gcc -shared -o webusb_serial.dll webusb_serial.c
 */
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT
#endif

/* The program's reply buffer is 256 bytes. */
#define REPLY_MAX 256

struct board
{
    unsigned char reply[REPLY_MAX];
    unsigned int reply_len;
};

/* The name comes without a terminating NUL, so only the prefix is compared. */
EXPORT int _webusb_Getport(const char *target_port_name)
{
    return strncmp(target_port_name, "Arduino", 7) == 0 ? 3 : -1;
}

EXPORT int _webusb_Open(void **dev, unsigned int numDevice)
{
    (void)numDevice;
    *dev = calloc(1, sizeof(struct board));
    return *dev != NULL;
}

EXPORT int _webusb_Write(void *dev, const unsigned char *sendbuf, unsigned int data_len, int *len)
{
    struct board *b = dev;
    b->reply_len = data_len < REPLY_MAX ? data_len : REPLY_MAX;
    memcpy(b->reply, sendbuf, b->reply_len);
    *len = (int)b->reply_len;
    return 1;
}

EXPORT int _webusb_Read(void *dev, unsigned char *readbuf, unsigned int readlen, int *len)
{
    struct board *b = dev;
    unsigned int n = b->reply_len < readlen ? b->reply_len : readlen;
    memcpy(readbuf, b->reply, n);
    *len = (int)n;
    return 1;
}

EXPORT int _webusb_Close(void *dev)
{
    free(dev);
    return 1;
}
