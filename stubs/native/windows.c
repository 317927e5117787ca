/* Stand-in for the six Windows functions that ChatWindow imports from dwmapi.dll and user32.dll.
 * Windows is the host and is not rebuilt here: this answers as Windows 10 at 100 % scale does, so
 * the window can run under Mono. Built by the project file into libdwmapi.so and libuser32.so. */
#include <stdint.h>
#include <stdio.h>

/* Windows 10 rejects the corner attribute with E_INVALIDARG, so ChatWindow draws its own region. */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size) { return (int)0x80070057; }

int DwmExtendFrameIntoClientArea(void *window, const void *margins) { return 0; }

unsigned int GetDpiForWindow(void *window) { return 96; }

int IsZoomed(void *window) { return 0; }

int ReleaseCapture(void) { return 1; }

/* Windows would start its own move or size loop here. lParam packs x and y as signed 16-bit
 * words. Example: 0xFFF60014 is x 20, y -10. */
intptr_t SendMessage(void *window, unsigned int message, intptr_t wParam, intptr_t lParam) {
    fprintf(stderr, "SendMessage 0x%X %ld %d %d\n", message, (long)wParam, (int16_t)(lParam & 0xffff), (int16_t)((lParam >> 16) & 0xffff));
    fflush(stderr);
    return 0;
}
