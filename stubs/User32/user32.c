/*
 * Stand-in for Windows' User32.dll, not the real library: this machine has no Windows desktop.
 * It serves the five functions that TaskUtils imports. Its desktop is a list of windows read from
 * the file named by USER32_DESKTOP, one a line: handle, parent handle (0 for top level), width,
 * height, class, then the title as the rest of the line. No variable or no file is an empty desktop.
 * Messages are not delivered anywhere: each one sent or posted is printed to standard error.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    int32_t left;
    int32_t top;
    int32_t right;
    int32_t bottom;
} RECT;

typedef struct
{
    long long handle;
    long long parent;
    int32_t width;
    int32_t height;
    char className[256];
    char title[256];
} Window;

static Window windows[256];
static int windowCount = -1;

static void LoadDesktop(void)
{
    if (windowCount >= 0)
        return;
    windowCount = 0;
    const char *path = getenv("USER32_DESKTOP");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file)
        return;
    char line[600];
    while (windowCount < 256 && fgets(line, sizeof line, file))
    {
        Window *window = &windows[windowCount];
        int titleStart = 0;
        if (sscanf(line, "%lld %lld %d %d %255s %n", &window->handle, &window->parent,
                   &window->width, &window->height, window->className, &titleStart) < 5)
            continue;
        line[strcspn(line, "\r\n")] = '\0';
        snprintf(window->title, sizeof window->title, "%s", line + titleStart);
        windowCount++;
    }
    fclose(file);
}

static const Window *Lookup(intptr_t hWnd)
{
    LoadDesktop();
    for (int i = 0; i < windowCount; i++)
        if (hWnd != 0 && windows[i].handle == hWnd)
            return &windows[i];
    return NULL;
}

intptr_t FindWindowEx(intptr_t hwndParent, intptr_t hwndChildAfter, const char *lpszClass, const char *lpszWindow)
{
    LoadDesktop();
    int i = 0;
    if (hwndChildAfter != 0)
    {
        while (i < windowCount && windows[i].handle != hwndChildAfter)
            i++;
        i++;
    }
    for (; i < windowCount; i++)
        if (windows[i].parent == hwndParent
            && (!lpszClass || strcmp(lpszClass, windows[i].className) == 0)
            && (!lpszWindow || strcmp(lpszWindow, windows[i].title) == 0))
            return windows[i].handle;
    return 0;
}

intptr_t FindWindow(const char *lpClassName, const char *lpWindowName)
{
    return FindWindowEx(0, 0, lpClassName, lpWindowName);
}

int32_t GetClientRect(intptr_t hWnd, RECT *lpRect)
{
    const Window *window = Lookup(hWnd);
    lpRect->left = 0;
    lpRect->top = 0;
    lpRect->right = window ? window->width : 0;
    lpRect->bottom = window ? window->height : 0;
    return window != NULL;
}

static void Report(const char *function, intptr_t hWnd, uint32_t msg, int32_t wParam, int32_t lParam)
{
    fprintf(stderr, "%s hWnd=%lld msg=0x%x wParam=0x%x lParam=0x%x\n", function, (long long)hWnd, msg, wParam, lParam);
}

intptr_t SendMessage(intptr_t hWnd, uint32_t msg, int32_t wParam, int32_t lParam)
{
    if (!Lookup(hWnd))
        return 0;
    Report("SendMessage", hWnd, msg, wParam, lParam);
    return 1;
}

/* Handle 0 is the caller's own message queue, as on Windows. */
int32_t PostMessage(intptr_t hWnd, uint32_t msg, int32_t wParam, int32_t lParam)
{
    if (hWnd != 0 && !Lookup(hWnd))
        return 0;
    Report("PostMessage", hWnd, msg, wParam, lParam);
    return 1;
}
