/* Stand-in for the three functions of Windows' user32.dll that SubtitleBridge.OnNormalDesktop calls,
   built as a Linux shared object named user32.dll. There is no Windows desktop here: the input
   desktop is always open and is named "Default", or what STUB_INPUT_DESKTOP says (such as
   "Winlogon", to try the refusal on a locked screen). */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

static int desktop;

void *OpenInputDesktop(uint32_t flags, int inherit, uint32_t access)
{
    (void)flags; (void)inherit; (void)access;
    return &desktop;
}

/* Only index 2 (the name) is known; the length and *needed are in bytes. */
int GetUserObjectInformationW(void *handle, int index, void *info, uint32_t length, uint32_t *needed)
{
    const char *name = getenv("STUB_INPUT_DESKTOP");
    uint16_t *out = info;
    uint32_t n = 0;
    if (!name) name = "Default";
    while (name[n]) n++;
    if (needed) *needed = (n + 1) * 2;
    if (handle != &desktop || index != 2) { errno = EINVAL; return 0; }
    if (!out || length < (n + 1) * 2) { errno = ERANGE; return 0; }
    for (uint32_t i = 0; i <= n; i++) out[i] = (unsigned char)name[i];
    return 1;
}

int CloseDesktop(void *handle)
{
    return handle == &desktop;
}
