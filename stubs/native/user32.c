/* Stand-in for Windows' user32.dll, used only off Windows: SendMessageW, which sets a search box's
   cue banner. There is no cue banner to draw here, so it answers 0. */
#include <stdint.h>

intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, const void *lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}
