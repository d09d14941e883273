/*
 * Stand-in for the few user32.dll calls the label printer makes (window messages), built as
 * libuser32.so next to the exe so Mono's DllImport("user32.dll") finds it:
 *   gcc -shared -fPIC -o libuser32.so user32.c
 * RegisterWindowMessage gives every name a stable id in 0xC000..0xFFFF (case-insensitive, like
 * Windows), so every process agrees on it. Messages do not cross processes here: PostMessage
 * accepts the call and delivers nothing.
 */
#include <stddef.h>
#include <stdint.h>
#include <errno.h>

typedef uint16_t WCHAR;

#define ERROR_INVALID_PARAMETER 87

/* FNV-1a over the upper-cased code units, folded into the 0x4000 ids Windows hands out. */
static unsigned int message_id(const WCHAR *name)
{
    uint32_t hash = 2166136261u;
    for (size_t i = 0; name[i] != 0; i++) {
        uint32_t c = name[i];
        if (c >= 'a' && c <= 'z')
            c -= 'a' - 'A';
        hash = (hash ^ c) * 16777619u;
    }
    return 0xC000u + (hash & 0x3FFFu);
}

/* UINT RegisterWindowMessageW(LPCWSTR): 0 (with the error set) for a null or empty name. */
unsigned int RegisterWindowMessageW(const WCHAR *name)
{
    if (name == NULL || name[0] == 0) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    return message_id(name);
}

/* BOOL PostMessage(HWND, UINT, WPARAM, LPARAM): queued for no one, reported as posted. */
int PostMessageW(void *hwnd, unsigned int msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 1;
}
