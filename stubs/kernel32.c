/*
 * Stand-in for the two calls the launcher takes from Windows' kernel32.dll (Updater.cs):
 * CreateHardLink and MoveFileEx. Mono looks kernel32 up in the process itself, so this is
 * built with gcc and put in front with LD_PRELOAD. Strings come as UTF-16 (CharSet.Unicode);
 * '\' is read as '/'. Both return a Windows BOOL, and leave errno for GetLastWin32Error.
 */
#include <stdio.h>
#include <unistd.h>

static void path(const unsigned short *w, char *out, size_t cap)
{
    size_t n = 0;
    for (; *w && n + 4 < cap; w++) {
        unsigned c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

int CreateHardLink(const unsigned short *newFile, const unsigned short *existing, void *sec)
{
    char a[4096], b[4096];
    (void)sec;
    path(newFile, a, sizeof a);
    path(existing, b, sizeof b);
    return link(b, a) == 0;
}

/* rename() always replaces and is atomic, which is what REPLACE_EXISTING | WRITE_THROUGH ask. */
int MoveFileEx(const unsigned short *from, const unsigned short *to, int flags)
{
    char a[4096], b[4096];
    (void)flags;
    path(from, a, sizeof a);
    path(to, b, sizeof b);
    return rename(a, b) == 0;
}
