/* Stand-in for Windows' shell32.dll Recycle Bin calls, used only off Windows: it works on this machine's
   own freedesktop Trash ($XDG_DATA_HOME/Trash, else ~/.local/share/Trash). The query counts the items in
   Trash/files and sums their sizes; emptying deletes them and their Trash/info records. */
#define _XOPEN_SOURCE 700
#include <dirent.h>
#include <ftw.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { uint32_t cbSize; int64_t i64Size; int64_t i64NumItems; } SHQUERYRBINFO;

static int64_t total;

static void trash_dir(char *out, size_t n, const char *sub)
{
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data) snprintf(out, n, "%s/Trash/%s", data, sub);
    else snprintf(out, n, "%s/.local/share/Trash/%s", getenv("HOME") ? getenv("HOME") : "", sub);
}

static int add_size(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    (void)path; (void)ftw;
    if (type == FTW_F || type == FTW_SL) total += st->st_size;
    return 0;
}

static int remove_one(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    (void)st; (void)type; (void)ftw;
    return remove(path);
}

/* Walks each item in Trash/files with fn (depth first when removing, and then drops its info record); returns the item count. */
static int64_t each_item(int (*fn)(const char *, const struct stat *, int, struct FTW *), int removing)
{
    char files[PATH_MAX], item[PATH_MAX * 2];
    int64_t count = 0;
    trash_dir(files, sizeof files, "files");
    DIR *d = opendir(files);
    if (!d) return 0;
    struct dirent *e;
    while ((e = readdir(d)) != NULL)
    {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        snprintf(item, sizeof item, "%s/%s", files, e->d_name);
        nftw(item, fn, 16, FTW_PHYS | (removing ? FTW_DEPTH : 0));
        if (removing)
        {
            char info[PATH_MAX], record[PATH_MAX * 2];
            trash_dir(info, sizeof info, "info");
            snprintf(record, sizeof record, "%s/%s.trashinfo", info, e->d_name);
            remove(record);
        }
        count++;
    }
    closedir(d);
    return count;
}

int32_t SHQueryRecycleBinW(const void *root, SHQUERYRBINFO *info)
{
    (void)root;
    total = 0;
    info->i64NumItems = each_item(add_size, 0);
    info->i64Size = total;
    return 0;
}

int32_t SHEmptyRecycleBinW(void *hwnd, const void *root, uint32_t flags)
{
    (void)hwnd; (void)root; (void)flags;
    each_item(remove_one, 1);
    return 0;
}
