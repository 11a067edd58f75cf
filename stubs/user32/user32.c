/*
 * A stand-in for Windows' user32 display calls, so that the program runs off Windows: never used on
 * Windows. .NET loads it for [DllImport("user32.dll")] as libuser32.dll.so. It holds only the calls
 * the project declares, with the layouts of the project's own structs.
 *
 * The displays of a pretend machine are in the text file that USER32_DISPLAYS names, one a line:
 *   name|connected|on|x,y|WxH@hz|WxH@hz WxH@hz ...
 * its name (may be empty), 1 or 0 for connected and on, its position, its current mode, and the
 * modes it lists. The file is read at each call and every change is written back. Display i (from 0)
 * has source i and target i + 1, all on one adapter.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX 16
#define INVALID 0xFFFFFFFFu

typedef struct { int w, h, hz; } Res;
typedef struct { char name[64]; int connected, on, x, y, count; Res cur, list[64]; } Display;

typedef struct { uint32_t low; int32_t high; } Luid;
typedef struct { Luid adapter; uint32_t id, modeIdx, status; } PathSource;
typedef struct { Luid adapter; uint32_t id, modeIdx, tech, rotation, scaling, num, den, scan; int32_t available; uint32_t status; } PathTarget;
typedef struct { PathSource source; PathTarget target; uint32_t flags; } PathInfo;
typedef struct { uint32_t type, id; Luid adapter; uint32_t width, height, format; int32_t x, y; char rest[28]; } ModeInfo;
typedef struct { uint32_t type, size; Luid adapter; uint32_t id; } Header;
typedef struct { Header header; uint32_t flags, tech; uint16_t edid[2]; uint32_t connector; uint16_t name[64], path[128]; } TargetName;
typedef struct { uint32_t cb; uint16_t name[32], text[128]; uint32_t state; uint16_t id[128], key[128]; } DisplayDevice;
typedef struct { char head[72]; uint32_t fields; char middle[96]; uint32_t width, height, flags, hz; char tail[32]; } DevMode;

static const Luid ADAPTER = { 0x7a31, 0 };
static Display d[MAX];
static int n;

static int load(void)
{
    const char *file = getenv("USER32_DISPLAYS");
    FILE *f = file ? fopen(file, "r") : NULL;
    char line[4096];
    if (!f) return 0;
    for (n = 0; n < MAX && fgets(line, sizeof line, f);)
    {
        char *rest = line, *name = strsep(&rest, "|"), *mode;
        Display *p = &d[n];
        memset(p, 0, sizeof *p);
        snprintf(p->name, sizeof p->name, "%s", name);
        if (!rest || sscanf(rest, "%d|%d|%d,%d|%dx%d@%d|", &p->connected, &p->on, &p->x, &p->y,
                            &p->cur.w, &p->cur.h, &p->cur.hz) != 7) continue;
        for (rest = strrchr(rest, '|') + 1; (mode = strsep(&rest, " \n")) && p->count < 64;)
            if (sscanf(mode, "%dx%d@%d", &p->list[p->count].w, &p->list[p->count].h, &p->list[p->count].hz) == 3) p->count++;
        n++;
    }
    fclose(f);
    return 1;
}

static void save(void)
{
    FILE *f = fopen(getenv("USER32_DISPLAYS"), "w");
    if (!f) return;
    for (int i = 0; i < n; i++)
    {
        fprintf(f, "%s|%d|%d|%d,%d|%dx%d@%d|", d[i].name, d[i].connected, d[i].on, d[i].x, d[i].y, d[i].cur.w, d[i].cur.h, d[i].cur.hz);
        for (int k = 0; k < d[i].count; k++) fprintf(f, "%s%dx%d@%d", k ? " " : "", d[i].list[k].w, d[i].list[k].h, d[i].list[k].hz);
        fputc('\n', f);
    }
    fclose(f);
}

/* The paths and modes of a query (QDC_ALL_PATHS 1, QDC_ONLY_ACTIVE_PATHS 2), only counted when paths is NULL. */
static uint32_t build(uint32_t flags, PathInfo *paths, ModeInfo *modes, uint32_t *nm)
{
    uint32_t np = 0, m = 0;
    for (int i = 0; i < n; i++)
    {
        if (flags == 2 && !d[i].on) continue;
        if (paths)
        {
            PathInfo *p = &paths[np];
            memset(p, 0, sizeof *p);
            p->source.adapter = p->target.adapter = ADAPTER;
            p->source.id = i; p->target.id = i + 1;
            p->target.available = d[i].connected;
            p->source.modeIdx = p->target.modeIdx = INVALID;
            if (d[i].on)
            {
                modes[m] = (ModeInfo){ .type = 1, .id = i, .adapter = ADAPTER, .width = d[i].cur.w, .height = d[i].cur.h, .x = d[i].x, .y = d[i].y };
                modes[m + 1] = (ModeInfo){ .type = 2, .id = i + 1, .adapter = ADAPTER };
                p->source.modeIdx = m; p->target.modeIdx = m + 1; p->flags = 1;
            }
        }
        if (d[i].on) m += 2;
        np++;
    }
    *nm = m;
    return np;
}

int GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *np, uint32_t *nm)
{
    if (!load() || (flags != 1 && flags != 2)) return 87;
    *np = build(flags, NULL, NULL, nm);
    return 0;
}

int QueryDisplayConfig(uint32_t flags, uint32_t *np, PathInfo *paths, uint32_t *nm, ModeInfo *modes, void *topology)
{
    uint32_t need;
    if (!load() || (flags != 1 && flags != 2)) return 87;
    if (*np < build(flags, NULL, NULL, &need) || *nm < need) return 122;
    *np = build(flags, paths, modes, nm);
    return 0;
}

int SetDisplayConfig(uint32_t np, PathInfo *paths, uint32_t nm, ModeInfo *modes, uint32_t flags)
{
    int on[MAX] = { 0 }, right = 0;
    if (!load()) return 87;
    if (flags & 0x20) /* SDC_USE_SUPPLIED: the supplied paths with flag 1 are on, the rest off */
    {
        if (!np || !paths) return 87;
        for (uint32_t k = 0; k < np; k++)
        {
            uint32_t i = paths[k].target.id - 1, mode = paths[k].source.modeIdx;
            if (i >= (uint32_t)n || !d[i].connected || (mode != INVALID && (!modes || mode >= nm))) return 87;
            if (paths[k].flags & 1) on[i] = mode == INVALID ? 1 : 2;
            if (on[i] == 2) { d[i].x = modes[mode].x; d[i].y = modes[mode].y; }
        }
        for (int i = 0; i < n; i++)
            if (on[i] == 2 && d[i].x + d[i].cur.w > right) right = d[i].x + d[i].cur.w;
        for (int i = 0; i < n; i++)
        {
            if (on[i] == 1) { d[i].x = right; d[i].y = 0; right += d[i].cur.w; }
            d[i].on = on[i] != 0;
        }
    }
    else if ((flags & 0x8) && !np) /* SDC_TOPOLOGY_EXTEND: every connected display, side by side */
    {
        for (int i = 0; i < n; i++)
            if ((d[i].on = d[i].connected)) { d[i].x = right; d[i].y = 0; right += d[i].cur.w; }
    }
    else return 87;
    save();
    return 0;
}

int DisplayConfigGetDeviceInfo(Header *header)
{
    TargetName *target = (TargetName *)header;
    uint32_t i = header->id - 1;
    int k = 0;
    if (!load() || header->type != 2 || header->size < sizeof *target || i >= (uint32_t)n) return 87;
    for (; k < 63 && d[i].name[k]; k++) target->name[k] = (unsigned char)d[i].name[k];
    target->name[k] = 0;
    return 0;
}

/* \\.\DISPLAYn, the device name of display n - 1, as its index; -1 for none. */
static int device(const uint16_t *name)
{
    char s[32] = { 0 };
    int i;
    for (int k = 0; name && name[k] && k < 31; k++) s[k] = (char)name[k];
    return load() && sscanf(s, "\\\\.\\DISPLAY%d", &i) == 1 && i >= 1 && i <= n ? i - 1 : -1;
}

int EnumDisplayDevicesW(const uint16_t *parent, uint32_t index, DisplayDevice *info, uint32_t flags)
{
    char s[32] = { 0 };
    if (parent || !load() || index >= (uint32_t)n) return 0;
    snprintf(s, sizeof s, "\\\\.\\DISPLAY%u", index + 1);
    for (int k = 0; k < 32; k++) info->name[k] = (unsigned char)s[k];
    info->state = d[index].on; /* DISPLAY_DEVICE_ATTACHED_TO_DESKTOP */
    return 1;
}

int EnumDisplaySettingsW(const uint16_t *name, uint32_t mode, DevMode *dm)
{
    int i = device(name);
    Res *r;
    if (i < 0) return 0;
    if (mode == INVALID) /* ENUM_CURRENT_SETTINGS */
    {
        if (!d[i].on) return 0;
        r = &d[i].cur;
    }
    else if (mode < (uint32_t)d[i].count) r = &d[i].list[mode];
    else return 0;
    dm->width = r->w; dm->height = r->h; dm->hz = r->hz;
    dm->fields = 0x580000; /* DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY */
    return 1;
}

/* A listed mode is set (DISP_CHANGE_SUCCESSFUL, 0); one not listed is refused (DISP_CHANGE_BADMODE, -2). */
int ChangeDisplaySettingsExW(const uint16_t *name, DevMode *dm, void *window, uint32_t flags, void *param)
{
    int i = device(name);
    if (i < 0 || !dm) return -5; /* DISP_CHANGE_BADPARAM */
    for (int k = 0; k < d[i].count; k++)
        if (d[i].list[k].w == (int)dm->width && d[i].list[k].h == (int)dm->height && d[i].list[k].hz == (int)dm->hz)
        {
            d[i].cur = d[i].list[k];
            save();
            return 0;
        }
    return -2;
}
