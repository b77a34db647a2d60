/* Stand-in for the box's USB HID library (hidapi.dll): exports the eight functions that
   Module1 declares, over a simulated box whose state is the text file named by MCAP_BOX,
   one key=value a line:
     mode      absent | application | bootloader | fpga (FPGA-programming)
     vid, pid  the box's ids in application mode, in hex
     name      its product string
     version   its firmware version; with none it does not answer
     driver    its bootloader driver, as FindDevice gives it: 0 none, 1 a wrong one,
               2 DFUAPP's, 3 dfu-util's
     eye       its E300 eye status
     autoring  1 once the E300 auto-ring command has been sent
   The state is read again on every call, so it can be changed while the program runs.
   Build: gcc -shared -fPIC -o libhidapi.so hidapi.c */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define BOOT_VID 0x0471
#define BOOT_PID 0xDF55
#define FPGA_VID 0x14E3
#define FPGA_PID 0xF000
#define MAX_KEYS 32

typedef struct {
    int n;
    char key[MAX_KEYS][32];
    char value[MAX_KEYS][128];
} state_t;

typedef struct {
    char mode[16];       /* the mode it was opened in; another mode means the box went away */
    int dead;
    int pending;         /* an answer waits to be read */
    unsigned char answer[64];
    char last_event[128];
} hid_device;

static void load(state_t *s)
{
    const char *path = getenv("MCAP_BOX");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[200], *eq;

    s->n = 0;
    while (f && s->n < MAX_KEYS && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!(eq = strchr(line, '=')))
            continue;
        *eq = 0;
        snprintf(s->key[s->n], sizeof s->key[0], "%s", line);
        snprintf(s->value[s->n], sizeof s->value[0], "%s", eq + 1);
        s->n++;
    }
    if (f)
        fclose(f);
}

static const char *get(state_t *s, const char *key)
{
    for (int i = 0; i < s->n; i++)
        if (!strcmp(s->key[i], key))
            return s->value[i];
    return "";
}

static void set(state_t *s, const char *key, const char *value)
{
    int i = 0;
    while (i < s->n && strcmp(s->key[i], key))
        i++;
    if (i == MAX_KEYS)
        return;
    if (i == s->n)
        snprintf(s->key[s->n++], sizeof s->key[0], "%s", key);
    snprintf(s->value[i], sizeof s->value[0], "%s", value);

    FILE *f = fopen(getenv("MCAP_BOX"), "w");
    if (!f)
        return;
    for (i = 0; i < s->n; i++)
        fprintf(f, "%s=%s\n", s->key[i], s->value[i]);
    fclose(f);
}

/* loads the state and tells whether the box is still in the mode that the handle was opened in */
static int alive(hid_device *dev, state_t *s)
{
    if (!dev || dev->dead)
        return 0;
    load(s);
    dev->dead = strcmp(get(s, "mode"), dev->mode) != 0;
    return !dev->dead;
}

hid_device *hid_open(unsigned short vid, unsigned short pid, const unsigned short *serial, int p3)
{
    state_t s;
    const char *mode;
    hid_device *dev;

    load(&s);
    mode = get(&s, "mode");
    if (!(!strcmp(mode, "application") && vid == strtol(get(&s, "vid"), NULL, 16) &&
          pid == strtol(get(&s, "pid"), NULL, 16)) &&
        !(!strcmp(mode, "fpga") && vid == FPGA_VID && pid == FPGA_PID))
        return NULL;
    dev = calloc(1, sizeof *dev);
    snprintf(dev->mode, sizeof dev->mode, "%s", mode);
    return dev;
}

void hid_close(hid_device *dev)
{
    free(dev);
}

int hid_set_nonblocking(hid_device *dev, int nonblock, int p2)
{
    return dev ? 0 : -1;
}

/* data[1] is the command; the answer is the command in byte 0 and text from byte 1 */
int hid_write(hid_device *dev, const unsigned char *data, unsigned int length)
{
    state_t s;
    char text[64];
    const char *eye;

    if (length < 2 || !alive(dev, &s))
        return -1;
    eye = get(&s, "eye");
    dev->pending = 1;
    switch (data[1]) {
    case 'v':
        dev->pending = *get(&s, "version") != 0;
        snprintf(text, sizeof text, "%s", get(&s, "version"));
        break;
    case 'd':
        snprintf(text, sizeof text, "Firmware %s, auto ring %s", get(&s, "version"),
                 strcmp(get(&s, "autoring"), "1") ? "off" : "on");
        break;
    case 'e':
        snprintf(text, sizeof text, "Eye: %s", eye);
        break;
    case 'c':
        text[0] = 0;
        if (strcmp(eye, dev->last_event)) {
            snprintf(dev->last_event, sizeof dev->last_event, "%s", eye);
            snprintf(text, sizeof text, "Eye: %s", eye);
        }
        break;
    case 'r':
        set(&s, "autoring", "1");
        snprintf(text, sizeof text, "Auto ring on");
        break;
    case 'b':
        set(&s, "mode", "bootloader");
        dev->pending = 0;
        break;
    default:
        dev->pending = 0;
    }
    if (dev->pending) {
        memset(dev->answer, 0, sizeof dev->answer);
        dev->answer[0] = data[1];
        memcpy(dev->answer + 1, text, strlen(text));
    }
    return (int)length;
}

/* non-blocking: 0 while no answer waits */
int hid_read(hid_device *dev, unsigned char *data, unsigned int length)
{
    state_t s;

    if (!alive(dev, &s))
        return -1;
    if (!dev->pending)
        return 0;
    dev->pending = 0;
    length = length < sizeof dev->answer ? length : sizeof dev->answer;
    memcpy(data, dev->answer, length);
    return (int)length;
}

int hid_read_int(hid_device *dev, unsigned char *data, unsigned int length)
{
    return hid_read(dev, data, length);
}

/* the name as UTF-16, as the Windows library gives it */
int hid_get_product_string(hid_device *dev, unsigned short *string, unsigned int maxlen)
{
    state_t s;
    const char *name;
    unsigned int i;

    if (!alive(dev, &s) || maxlen == 0)
        return -1;
    name = get(&s, "name");
    for (i = 0; i + 1 < maxlen && name[i]; i++)
        string[i] = (unsigned char)name[i];
    string[i] = 0;
    return 0;
}

/* the box's bootloader: -1 not there, else its driver (see above) */
int FindDevice(int vid, int pid, int p2)
{
    state_t s;

    load(&s);
    if (strcmp(get(&s, "mode"), "bootloader") || vid != BOOT_VID || pid != BOOT_PID)
        return -1;
    return atoi(get(&s, "driver"));
}
