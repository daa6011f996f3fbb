/*
 * Stand-in for FTDI's D2XX driver (ftd2xx.dll / libftd2xx.so) and the controllers behind it.
 * It is not the real driver: it exports the functions that LibUFT's Ftdi.cs declares and answers
 * them from simulated devices, so that LibUFT and DC2886A run on a machine without the hardware.
 *
 * The devices come from the environment variable FTD2XX_DEVICES, read again at each count or open
 * (a device keeps its state while the variable does not change): entries separated by ';', each
 * KIND:SERIAL or KIND:SERIAL:BOARDID, KIND one of dc590, linduino, dc718, dc890, rs232, other.
 * ";" is an empty list. Unset, there is one dc590, serial DC590A, carrying the DC2886A board.
 *
 * A DC590, Linduino or DC718 takes the text commands LibUFT and Dc590Wrapper send (i, I, Z, 0x80,
 * 0x81, M?, x, X, S??, R); its SPI bus holds an OBDEREN7871 with registers 0x01 to 0x0B. The other
 * kinds answer nothing. As with the driver's own handles, a closed handle's value is given out
 * again.
 *
 * Build: gcc -shared -fPIC -o libftd2xx.so ftd2xx.c -lpthread
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define FT_DEVICE_NOT_FOUND 2
#define FT_LIST_NUMBER_ONLY 0x80000000u
#define FT_OPEN_BY_SERIAL_NUMBER 1u
#define ID_LEN 50
#define QUEUE_LEN 4096
#define REGISTERS 0x0B
#define DEFAULT_BOARD "OBDEREN7871,Cls,DC2886A,"

struct kind { const char *name, *description, *id_prefix, *user_area; };

static const struct kind kinds[] = {
    { "dc590", "USB SERIAL CONTROLLER", "USBSPI", "" },
    { "linduino", "USB SERIAL CONTROLLER", "USBSPI", "Lin One 0201" },
    { "dc718", "USB SERIAL CONTROLLER", "QUDATS", "" },
    { "dc890", "DC890 FastDAACS CNTLR", NULL, "" },
    { "rs232", "OBDEREN ONBOARD RS232 CNTLR", NULL, "" },
    { "other", "OTHER USB DEVICE", NULL, "" },
};

struct device {
    const struct kind *kind;
    char serial[16];             /* what fits LibUFT's serial number buffer */
    char board[ID_LEN];          /* empty: no board */
    unsigned char queue[QUEUE_LEN];
    unsigned queued;
    int pending;                 /* 'M' waits for its letter, 'S' for two hex digits */
    int hex_digits, hex_value;
    unsigned char frame[3];      /* command, data, PEC of the current SPI frame */
    int frame_bytes, reads;
    unsigned char registers[REGISTERS + 1];
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct device *devices;
static int device_count;
static char *loaded_list;        /* the variable's value the devices were made from */
static int loaded, loaded_unset;
static int *handles;             /* handle value h opens device handles[h - 1]; -1 when closed, */
                                 /* -2 while open on a device that has left the list */
static int handle_count;

static void add_device(const char *kind, const char *serial, const char *board)
{
    for (size_t k = 0; k < sizeof kinds / sizeof kinds[0]; k++) {
        if (strcmp(kinds[k].name, kind) != 0)
            continue;
        devices = realloc(devices, (device_count + 1) * sizeof *devices);
        struct device *d = &devices[device_count++];
        memset(d, 0, sizeof *d);
        d->kind = &kinds[k];
        snprintf(d->serial, sizeof d->serial, "%s", serial);
        if (board)
            snprintf(d->board, sizeof d->board, "%s", board);
        return;
    }
}

/* Makes the device list anew when FTD2XX_DEVICES has changed since the last look. */
static void refresh(void)
{
    const char *list = getenv("FTD2XX_DEVICES");
    if (loaded && (list == NULL ? loaded_unset : !loaded_unset && strcmp(list, loaded_list) == 0))
        return;
    free(devices);
    devices = NULL;
    device_count = 0;
    for (int h = 0; h < handle_count; h++)
        if (handles[h] != -1)
            handles[h] = -2;
    free(loaded_list);
    loaded_list = strdup(list ? list : "");
    loaded = 1;
    loaded_unset = list == NULL;
    if (list == NULL) {
        add_device("dc590", "DC590A", DEFAULT_BOARD);
        return;
    }
    char *copy = strdup(list), *rest = copy, *entry;
    while ((entry = strsep(&rest, ";")) != NULL) {
        if (*entry == '\0')
            continue;
        char *kind = strsep(&entry, ":");
        char *serial = strsep(&entry, ":");
        if (serial != NULL)
            add_device(kind, serial, entry);
    }
    free(copy);
}

static struct device *device_of(void *handle)
{
    intptr_t h = (intptr_t)handle;
    if (h <= 0 || h > handle_count || handles[h - 1] < 0)
        return NULL;
    return &devices[handles[h - 1]];
}

static int open_device(int index, void **handle)
{
    if (index < 0 || index >= device_count)
        return FT_DEVICE_NOT_FOUND;
    int h = 0;
    while (h < handle_count && handles[h] != -1)
        h++;
    if (h == handle_count)
        handles = realloc(handles, ++handle_count * sizeof *handles);
    handles[h] = index;
    *handle = (void *)(intptr_t)(h + 1);
    return FT_OK;
}

static void answer(struct device *d, const char *text, unsigned length)
{
    for (unsigned i = 0; i < length && d->queued < QUEUE_LEN; i++)
        d->queue[d->queued++] = (unsigned char)text[i];
}

/* text padded with '-' to 49 characters, then '\n' */
static void answer_id(struct device *d, const char *text)
{
    char id[ID_LEN];
    memset(id, '-', ID_LEN - 1);
    memcpy(id, text, strlen(text));
    id[ID_LEN - 1] = '\n';
    answer(d, id, ID_LEN);
}

/* CRC-8, x^8+x^2+x+1, most significant bit first, from seed 0x41 over the command then the data */
static unsigned char pec(unsigned char command, unsigned char data)
{
    unsigned char bytes[2] = { command, data }, crc = 0x41;
    for (int b = 0; b < 2; b++) {
        crc ^= bytes[b];
        for (int i = 0; i < 8; i++)
            crc = (unsigned char)((crc & 0x80) ? (crc << 1) ^ 0x07 : crc << 1);
    }
    return crc;
}

static unsigned char *addressed_register(struct device *d)
{
    int address = d->frame[0] >> 1;
    return address >= 1 && address <= REGISTERS ? &d->registers[address] : NULL;
}

/* chip select high: a whole write frame with the right PEC is stored */
static void end_frame(struct device *d)
{
    unsigned char *reg = addressed_register(d);
    if (d->frame_bytes == 3 && !(d->frame[0] & 1) && reg && pec(d->frame[0], d->frame[1]) == d->frame[2])
        *reg = d->frame[1];
    d->frame_bytes = 0;
}

/* 'R': the first after a read command gives the register, the second its PEC, further ones 0 */
static void read_byte(struct device *d)
{
    unsigned char *reg = addressed_register(d), value = 0;
    if (d->frame_bytes > 0 && (d->frame[0] & 1) && reg && d->reads < 2)
        value = d->reads == 0 ? *reg : pec(d->frame[0], *reg);
    d->reads++;
    char hex[3];
    snprintf(hex, sizeof hex, "%02X", value);
    answer(d, hex, 2);
}

static int hex_digit(unsigned char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    return 0;
}

static void command(struct device *d, unsigned char c)
{
    if (!d->kind->id_prefix)
        return;
    if (d->pending == 'M') {
        d->pending = 0;
        return;
    }
    if (d->pending == 'S') {
        d->hex_value = d->hex_value * 16 + hex_digit(c);
        if (++d->hex_digits == 2) {
            d->pending = 0;
            if (d->frame_bytes < 3)
                d->frame[d->frame_bytes] = (unsigned char)d->hex_value;
            d->frame_bytes++;
        }
        return;
    }
    switch (c) {
    case 'i':
        if (d->kind->id_prefix)
            answer_id(d, d->kind->id_prefix);
        break;
    case 'I':
        if (d->board[0])
            answer_id(d, d->board);
        break;
    case 'Z':
        answer(d, "\n", 1);
        break;
    case 0x81:
        answer(d, "hello\n", 6);
        break;
    case 'M':
        d->pending = 'M';
        break;
    case 'S':
        d->pending = 'S';
        d->hex_digits = d->hex_value = 0;
        break;
    case 'x':
        d->frame_bytes = d->reads = 0;
        break;
    case 'X':
        end_frame(d);
        break;
    case 'R':
        read_byte(d);
        break;
    }
}

#define LOCKED(body) do { pthread_mutex_lock(&lock); int status_ = (body); pthread_mutex_unlock(&lock); return status_; } while (0)
#define WITH_DEVICE(handle, body) \
    do { pthread_mutex_lock(&lock); struct device *d = device_of(handle); int status_ = FT_INVALID_HANDLE; \
         if (d) { status_ = FT_OK; body; } pthread_mutex_unlock(&lock); return status_; } while (0)

static int list_devices(void *arg1, char *buffer, unsigned flags)
{
    refresh();
    if (flags & FT_LIST_NUMBER_ONLY) {
        *(int *)arg1 = device_count;
        return FT_OK;
    }
    intptr_t index = (intptr_t)arg1;
    if (index < 0 || index >= device_count)
        return FT_DEVICE_NOT_FOUND;
    strcpy(buffer, (flags & FT_OPEN_BY_SERIAL_NUMBER) ? devices[index].serial : devices[index].kind->description);
    return FT_OK;
}

int FT_ListDevices(void *arg1, void *arg2, unsigned flags) { LOCKED(list_devices(arg1, arg2, flags)); }

int FT_Open(unsigned index, void **handle) { LOCKED((refresh(), open_device((int)index, handle))); }

static int open_by_serial(const char *serial, void **handle)
{
    refresh();
    for (int i = 0; i < device_count; i++)
        if (strcmp(devices[i].serial, serial) == 0)
            return open_device(i, handle);
    return FT_DEVICE_NOT_FOUND;
}

int FT_OpenEx(const char *serial, unsigned flags, void **handle) { (void)flags; LOCKED(open_by_serial(serial, handle)); }

static int close_handle(void *handle)
{
    intptr_t h = (intptr_t)handle;
    if (h <= 0 || h > handle_count || handles[h - 1] == -1)
        return FT_INVALID_HANDLE;
    handles[h - 1] = -1;
    return FT_OK;
}

int FT_Close(void *handle) { LOCKED(close_handle(handle)); }

int FT_Write(void *handle, const unsigned char *buffer, unsigned length, unsigned *written)
{
    WITH_DEVICE(handle, for (unsigned i = 0; i < length; i++) command(d, buffer[i]); *written = length);
}

int FT_Read(void *handle, unsigned char *buffer, unsigned length, unsigned *returned)
{
    WITH_DEVICE(handle,
        unsigned n = length < d->queued ? length : d->queued;
        memcpy(buffer, d->queue, n);
        memmove(d->queue, d->queue + n, d->queued - n);
        d->queued -= n;
        *returned = n);
}

int FT_GetStatus(void *handle, unsigned *rx, unsigned *tx, unsigned *events)
{
    WITH_DEVICE(handle, *rx = d->queued; *tx = 0; *events = 0);
}

int FT_Purge(void *handle, unsigned mask) { WITH_DEVICE(handle, if (mask & 1) d->queued = 0); }

int FT_EE_UARead(void *handle, char *data, unsigned length, unsigned *read)
{
    WITH_DEVICE(handle,
        unsigned n = (unsigned)strlen(d->kind->user_area);
        if (n > length) n = length;
        memcpy(data, d->kind->user_area, n);
        data[n] = '\0';
        *read = n);
}

int FT_SetTimeouts(void *handle, unsigned read_timeout, unsigned write_timeout) { WITH_DEVICE(handle, (void)read_timeout; (void)write_timeout); }
int FT_SetChars(void *handle, unsigned char event, unsigned char event_on, unsigned char error, unsigned char error_on) { WITH_DEVICE(handle, (void)event; (void)event_on; (void)error; (void)error_on); }
int FT_SetBaudRate(void *handle, unsigned baud) { WITH_DEVICE(handle, (void)baud); }
int FT_SetDataCharacteristics(void *handle, unsigned char bits, unsigned char stop, unsigned char parity) { WITH_DEVICE(handle, (void)bits; (void)stop; (void)parity); }
int FT_SetFlowControl(void *handle, unsigned short flow, unsigned char xon, unsigned char xoff) { WITH_DEVICE(handle, (void)flow; (void)xon; (void)xoff); }
int FT_CyclePort(void *handle) { WITH_DEVICE(handle, (void)d); }
int FT_SetDtr(void *handle) { WITH_DEVICE(handle, (void)d); }
int FT_ClrDtr(void *handle) { WITH_DEVICE(handle, (void)d); }
