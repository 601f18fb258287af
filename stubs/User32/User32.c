/* Stand-in for the user32 window calls of WindowChange.cs (see README.md): the program's one window and its title. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define WINDOW ((void *)(intptr_t)0x1001)

static char title[1024];
static int visible = 1;

/* Set by the host: the window's initial title (the product name). */
void SetProgramWindowTitle(const char *text)
{
    strncpy(title, text ? text : "", sizeof(title) - 1);
}

/* The class name is not checked; a NULL window name matches any title. */
void *FindWindow(const char *className, const char *windowName)
{
    (void)className;
    return (!windowName || strcmp(windowName, title) == 0) ? WINDOW : NULL;
}

int SetWindowText(void *hwnd, const char *lpString)
{
    if (hwnd != WINDOW)
        return 0;
    SetProgramWindowTitle(lpString);
    printf("Window title: %s\n", title);
    fflush(stdout);
    return 1;
}

/* Returns whether the window was visible before; 0 (Hide) hides it. */
int ShowWindow(void *hWnd, unsigned int nCmdShow)
{
    int was = visible;
    if (hWnd != WINDOW)
        return 0;
    visible = nCmdShow != 0;
    return was;
}
