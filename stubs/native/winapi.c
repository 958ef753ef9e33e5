/*
 * Stand-in for the few Windows API functions the launcher calls (user32, uxtheme, dwmapi, kernel32,
 * xinput1_4), for running it under Mono on Linux. src/App.config maps each library to this one.
 * Theming calls draw nothing; the memory figures are the machine's own; the controller is a
 * stand-in that reads its state from the file named by VELREVEX_PAD.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/sysinfo.h>

int16_t GetKeyState(int key) { (void)key; return 0; }

/* Fills the PAINTSTRUCT with zeros: there is no Win32 device context here. */
void *BeginPaint(void *window, void *paint) { (void)window; memset(paint, 0, 72); return NULL; }
int EndPaint(void *window, const void *paint) { (void)window; (void)paint; return 1; }

int32_t SetWindowTheme(void *window, const uint16_t *app, const uint16_t *ids) { (void)window; (void)app; (void)ids; return 0; }

int32_t DwmSetWindowAttribute(void *window, uint32_t attribute, const void *value, uint32_t size)
{
    (void)window; (void)attribute; (void)value; (void)size;
    return 0;
}

typedef struct {
    uint32_t length, load;
    uint64_t total_phys, avail_phys, total_page, avail_page, total_virtual, avail_virtual, avail_extended;
} memory_status;

int GlobalMemoryStatusEx(memory_status *status)
{
    struct sysinfo info;
    if (sysinfo(&info) != 0) return 0;
    uint64_t unit = info.mem_unit ? info.mem_unit : 1;
    status->total_phys = (uint64_t)info.totalram * unit;
    status->avail_phys = (uint64_t)info.freeram * unit;
    status->total_page = status->total_phys + (uint64_t)info.totalswap * unit;
    status->avail_page = status->avail_phys + (uint64_t)info.freeswap * unit;
    status->total_virtual = status->total_page;
    status->avail_virtual = status->avail_page;
    status->avail_extended = 0;
    status->load = status->total_phys ? (uint32_t)(100 - status->avail_phys * 100 / status->total_phys) : 0;
    return 1;
}

typedef struct {
    uint32_t packet;
    uint16_t buttons;
    uint8_t lt, rt;
    int16_t lx, ly, rx, ry;
} pad_state;

#define ERROR_DEVICE_NOT_CONNECTED 1167

/* The first slot is a controller whose state is one line "buttons lx ly lt rt" of the file. */
uint32_t XInputGetState(uint32_t user, pad_state *state)
{
    static uint32_t packet;
    const char *file = getenv("VELREVEX_PAD");
    memset(state, 0, sizeof *state);
    if (user != 0 || file == NULL) return ERROR_DEVICE_NOT_CONNECTED;
    FILE *in = fopen(file, "r");
    if (in == NULL) return ERROR_DEVICE_NOT_CONNECTED;
    unsigned buttons = 0, lt = 0, rt = 0;
    int lx = 0, ly = 0;
    int read = fscanf(in, "%u %d %d %u %u", &buttons, &lx, &ly, &lt, &rt);
    fclose(in);
    if (read < 1) return ERROR_DEVICE_NOT_CONNECTED;
    state->packet = ++packet;
    state->buttons = (uint16_t)buttons;
    state->lx = (int16_t)lx;
    state->ly = (int16_t)ly;
    state->lt = (uint8_t)lt;
    state->rt = (uint8_t)rt;
    return 0;
}
