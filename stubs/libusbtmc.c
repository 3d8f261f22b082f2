/* Stand-in for the native libusbtmc (libusbtmc_x64.dll) and the instruments behind it.
 * The instruments are the VISA descriptors named in USBTMC_DEVICES, separated by spaces;
 * each is a loopback: the bytes written to a handle come back from its next reads. */
#define _POSIX_C_SOURCE 199309L
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define SUCCES 0
#define LIBUSB_DEVICE_NOT_PRESENT (-24)
#define LIBUSB_PROTOCOL_ERROR (-25)
#define ERROR_INVALID_PARAM (-26)
#define MAX_HANDLES 16

struct queue
{
    int open;
    unsigned char *data;
    size_t length;
};

static struct queue queues[MAX_HANDLES];

static struct queue *find_queue(const unsigned int *handle)
{
    if (handle == NULL || *handle == 0 || *handle > MAX_HANDLES || !queues[*handle - 1].open)
        return NULL;
    return &queues[*handle - 1];
}

void usbtmc_init(void)
{
    memset(queues, 0, sizeof queues);
}

void usbtmc_get_version(char *version, unsigned int length)
{
    strncpy(version, "0.1-stub", length);
    if (length > 0)
        version[length - 1] = '\0';
}

/* The next name in the space-separated list at *names and its length, or NULL at the list's end. */
static const char *next_name(const char **names, size_t *length)
{
    if (*names == NULL || *(*names += strspn(*names, " ")) == '\0')
        return NULL;
    const char *name = *names;
    *length = strcspn(name, " ");
    *names += *length;
    return name;
}

int usbtmc_find_devices(char *devices, unsigned int size)
{
    const char *names = getenv("USBTMC_DEVICES");
    const char *name;
    size_t length, n = 0;
    while ((name = next_name(&names, &length)) != NULL && n + 1 + length < size)
    {
        if (n > 0)
            devices[n++] = '\n';
        memcpy(devices + n, name, length);
        n += length;
    }
    if (size > 0)
        devices[n] = '\0';
    return SUCCES;
}

static int listed(const char *descriptor)
{
    const char *names = getenv("USBTMC_DEVICES");
    const char *name;
    size_t length;
    while ((name = next_name(&names, &length)) != NULL)
    {
        if (length == strlen(descriptor) && strncmp(name, descriptor, length) == 0)
            return 1;
    }
    return 0;
}

int usbtmc_open(const char *descriptor, unsigned int *handle)
{
    if (!listed(descriptor))
        return LIBUSB_DEVICE_NOT_PRESENT;
    for (unsigned int i = 0; i < MAX_HANDLES; i++)
    {
        if (!queues[i].open)
        {
            queues[i].open = 1;
            *handle = i + 1;
            return SUCCES;
        }
    }
    return LIBUSB_DEVICE_NOT_PRESENT;
}

int usbtmc_write(unsigned int *handle, const char *command, unsigned int length, unsigned int timeout_ms)
{
    struct queue *q = find_queue(handle);
    (void)timeout_ms;
    if (q == NULL)
        return ERROR_INVALID_PARAM;
    q->data = realloc(q->data, q->length + length);
    memcpy(q->data + q->length, command, length);
    q->length += length;
    return (int)length;
}

int usbtmc_read(unsigned int *handle, unsigned char *data, unsigned int count, unsigned int timeout_ms)
{
    struct queue *q = find_queue(handle);
    if (q == NULL)
        return ERROR_INVALID_PARAM;
    if (q->length == 0)
    {
        struct timespec wait = { timeout_ms / 1000, (long)(timeout_ms % 1000) * 1000000L };
        nanosleep(&wait, NULL);
        return LIBUSB_PROTOCOL_ERROR;
    }
    size_t n = count < q->length ? count : q->length;
    memcpy(data, q->data, n);
    memmove(q->data, q->data + n, q->length - n);
    q->length -= n;
    return (int)n;
}

int usbtmc_close(unsigned int *handle)
{
    struct queue *q = find_queue(handle);
    if (q == NULL)
        return ERROR_INVALID_PARAM;
    free(q->data);
    memset(q, 0, sizeof *q);
    return SUCCES;
}
