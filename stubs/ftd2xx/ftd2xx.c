/* Stand-in for FTDI's D2XX driver (FTD2XX), which can't be had here: one cable, whose serial number is
   FTD2XX_SERIAL and whose serial line is the pty at FTD2XX_PTY, open to one handle at a time.
   Only the FT_ functions the library calls. */
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define FT_OK 0
#define FT_DEVICE_NOT_FOUND 2
#define FT_DEVICE_NOT_OPENED 3
#define FT_IO_ERROR 4
#define FT_INVALID_PARAMETER 6
#define FT_OPEN_BY_SERIAL_NUMBER 1
#define FT_LIST_BY_INDEX 0x40000000u
#define FT_LIST_NUMBER_ONLY 0x80000000u
#define FT_PURGE_RX 1

struct cable { int fd; unsigned read_timeout; };

static int opened;

unsigned FT_ListDevices(void *arg1, void *arg2, unsigned flags)
{
	const char *serial = getenv("FTD2XX_SERIAL");
	if (flags & FT_LIST_NUMBER_ONLY) {
		*(unsigned *)arg1 = serial ? 1 : 0;
		return FT_OK;
	}
	if (!(flags & FT_LIST_BY_INDEX) || !(flags & FT_OPEN_BY_SERIAL_NUMBER))
		return FT_INVALID_PARAMETER;
	if (!serial || (uintptr_t)arg1 != 0)
		return FT_DEVICE_NOT_FOUND;
	snprintf(arg2, 64, "%s", serial);
	return FT_OK;
}

unsigned FT_OpenEx(void *arg, unsigned flags, void **handle)
{
	const char *serial = getenv("FTD2XX_SERIAL"), *pty = getenv("FTD2XX_PTY");
	int fd;
	if (!(flags & FT_OPEN_BY_SERIAL_NUMBER) || !serial || !pty || strcmp(arg, serial) != 0)
		return FT_DEVICE_NOT_FOUND;
	if (opened)
		return FT_DEVICE_NOT_OPENED;
	if ((fd = open(pty, O_RDWR | O_NOCTTY)) < 0)
		return FT_IO_ERROR;
	opened = 1;
	struct cable *c = calloc(1, sizeof *c);
	c->fd = fd;
	*handle = c;
	return FT_OK;
}

unsigned FT_Close(struct cable *c)
{
	close(c->fd);
	free(c);
	opened = 0;
	return FT_OK;
}

/* a read timeout of 0 waits for as long as it takes */
unsigned FT_SetTimeouts(struct cable *c, unsigned read_timeout, unsigned write_timeout)
{
	c->read_timeout = read_timeout;
	return FT_OK;
}

static long now_ms(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

/* reads until the count is there or the read timeout has passed */
unsigned FT_Read(struct cable *c, unsigned char *buffer, unsigned count, unsigned *received)
{
	long end = now_ms() + c->read_timeout;
	struct pollfd p = { .fd = c->fd, .events = POLLIN };
	*received = 0;
	while (*received < count) {
		long left = end - now_ms();
		if (c->read_timeout && left <= 0)
			break;
		int ready = poll(&p, 1, c->read_timeout ? (int)left : -1);
		if (ready < 0)
			return FT_IO_ERROR;
		if (ready == 0)
			break;
		long n = read(c->fd, buffer + *received, count - *received);
		if (n <= 0)
			return FT_IO_ERROR;
		*received += n;
	}
	return FT_OK;
}

unsigned FT_Write(struct cable *c, unsigned char *buffer, unsigned count, unsigned *written)
{
	long n = write(c->fd, buffer, count);
	*written = n < 0 ? 0 : n;
	return n < 0 ? FT_IO_ERROR : FT_OK;
}

unsigned FT_GetQueueStatus(struct cable *c, unsigned *queued)
{
	int n = 0;
	if (ioctl(c->fd, FIONREAD, &n) < 0)
		return FT_IO_ERROR;
	*queued = n;
	return FT_OK;
}

unsigned FT_Purge(struct cable *c, unsigned mask)
{
	if ((mask & FT_PURGE_RX) && tcflush(c->fd, TCIFLUSH) < 0)
		return FT_IO_ERROR;
	return FT_OK;
}
