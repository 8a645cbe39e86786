/* Stand-in for libusb-1.0, as no USB bus is here: it presents the devices named in USB_STUB_DEVICES
   ("VID:PID:SERIAL:PORT", VID and PID in hex, ';' between devices) and carries each bulk transfer to and
   from the device stand-in on that UDP port of this machine. Only the functions CommUSB calls. */
#include <arpa/inet.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define LIBUSB_ERROR_IO -1
#define LIBUSB_ERROR_INVALID_PARAM -2
#define LIBUSB_ERROR_NOT_FOUND -5
#define LIBUSB_ERROR_TIMEOUT -7

struct dev { unsigned vid, pid; char serial[64]; int port; };
struct handle { struct dev dev; int sock; };

int libusb_init(void **ctx) { *ctx = (void *)1; return 0; }

long libusb_get_device_list(void *ctx, struct dev ***list)
{
	const char *env = getenv("USB_STUB_DEVICES");
	char *copy = strdup(env ? env : ""), *save = NULL, *item;
	long n = 0;
	*list = calloc(17, sizeof **list);
	for (item = strtok_r(copy, ";", &save); item && n < 16; item = strtok_r(NULL, ";", &save)) {
		struct dev *d = calloc(1, sizeof *d);
		if (sscanf(item, "%x:%x:%63[^:]:%d", &d->vid, &d->pid, d->serial, &d->port) == 4)
			(*list)[n++] = d;
		else
			free(d);
	}
	free(copy);
	return n;
}

void libusb_free_device_list(struct dev **list, int unref)
{
	for (int i = 0; list[i]; i++)
		free(list[i]);
	free(list);
}

int libusb_get_device_descriptor(struct dev *d, unsigned char *desc)
{
	memset(desc, 0, 18);
	desc[0] = 18;	/* bLength, bDescriptorType */
	desc[1] = 1;
	desc[8] = d->vid; desc[9] = d->vid >> 8;
	desc[10] = d->pid; desc[11] = d->pid >> 8;
	desc[16] = 3;	/* iSerialNumber */
	desc[17] = 1;
	return 0;
}

int libusb_open(struct dev *d, struct handle **h)
{
	struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(d->port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
	int sock = socket(AF_INET, SOCK_DGRAM, 0);
	if (sock < 0 || connect(sock, (struct sockaddr *)&to, sizeof to) < 0)
		return LIBUSB_ERROR_IO;
	*h = calloc(1, sizeof **h);
	(*h)->dev = *d;
	(*h)->sock = sock;
	return 0;
}

void libusb_close(struct handle *h)
{
	close(h->sock);
	free(h);
}

int libusb_get_string_descriptor_ascii(struct handle *h, unsigned char index, unsigned char *data, int length)
{
	if (index != 3)
		return LIBUSB_ERROR_INVALID_PARAM;
	snprintf((char *)data, length, "%s", h->dev.serial);
	return strlen((char *)data);
}

int libusb_claim_interface(struct handle *h, int iface) { return iface == 0 ? 0 : LIBUSB_ERROR_NOT_FOUND; }

int libusb_release_interface(struct handle *h, int iface) { return 0; }

/* OUT 0x01: one datagram to the device, failing when no device takes it;
   IN 0x81: its next datagram, within the timeout (0: none) */
int libusb_bulk_transfer(struct handle *h, unsigned char endpoint, unsigned char *data, int length, int *transferred, unsigned timeout)
{
	struct pollfd p = { .fd = h->sock, .events = POLLIN };
	int error = 0;
	socklen_t size = sizeof error;
	long n;
	*transferred = 0;
	if (endpoint == 0x01) {
		n = send(h->sock, data, length, 0);
		if (n >= 0 && (getsockopt(h->sock, SOL_SOCKET, SO_ERROR, &error, &size) < 0 || error))
			n = -1;
	}
	else if (endpoint != 0x81)
		return LIBUSB_ERROR_INVALID_PARAM;
	else if ((n = poll(&p, 1, timeout ? (int)timeout : -1)) == 0)
		return LIBUSB_ERROR_TIMEOUT;
	else if (n > 0)
		n = recv(h->sock, data, length, 0);
	if (n < 0)
		return LIBUSB_ERROR_IO;
	*transferred = n;
	return 0;
}
