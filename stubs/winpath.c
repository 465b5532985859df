/*
 * Stand-in for Windows paths: a preload library (LD_PRELOAD) for the process that runs the
 * parts under Mono on Linux. Windows, the host the parts are written for, is not on this
 * machine. The parts build paths with "\" and Mono on Linux takes "\" as a plain character of
 * a file name, so every libc call below that Mono makes with a path gets "\" turned into "/"
 * before the real function runs. Windows' CreateDirectory makes every missing parent, while
 * Mono only walks "/": so mkdir, and open with O_CREAT, of a path that held a "\" first create
 * the missing parent folders. A path such as C:\data becomes the folder "C:" below the current
 * folder.
 *
 * Build: gcc -shared -fPIC -o stubs/winpath.so stubs/winpath.c -ldl
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>

#define REAL(name) \
    static typeof(&name) real_##name; \
    if (!real_##name) real_##name = (typeof(&name))dlsym(RTLD_NEXT, #name)

/* Returns the path with "\" turned into "/" (in buf), or the path itself when it has none. */
static const char *fix(const char *path, char *buf)
{
    size_t i, n;
    if (path == NULL || strchr(path, '\\') == NULL)
        return path;
    n = strlen(path);
    if (n >= PATH_MAX)
        return path;
    for (i = 0; i <= n; i++)
        buf[i] = path[i] == '\\' ? '/' : path[i];
    return buf;
}

/* Creates every missing parent folder of a fixed path. */
static void make_parents(const char *path)
{
    char tmp[PATH_MAX];
    char *p;
    REAL(mkdir);
    strcpy(tmp, path);
    for (p = tmp + 1; *p; p++)
    {
        if (*p == '/' && p[-1] != '/')
        {
            *p = '\0';
            real_mkdir(tmp, 0777);
            *p = '/';
        }
    }
}

static mode_t mode_of(int flags, va_list ap)
{
    return (flags & (O_CREAT | O_TMPFILE)) ? (mode_t)va_arg(ap, int) : 0;
}

/* The fixed path; for O_CREAT of a path that held a "\" its parents are made first. */
static const char *fix_create(const char *path, int flags, char *buf)
{
    const char *p = fix(path, buf);
    if (p != path && (flags & O_CREAT))
        make_parents(p);
    return p;
}

int open(const char *path, int flags, ...)
{
    char buf[PATH_MAX];
    va_list ap;
    mode_t mode;
    REAL(open);
    va_start(ap, flags);
    mode = mode_of(flags, ap);
    va_end(ap);
    return real_open(fix_create(path, flags, buf), flags, mode);
}

int open64(const char *path, int flags, ...)
{
    char buf[PATH_MAX];
    va_list ap;
    mode_t mode;
    REAL(open64);
    va_start(ap, flags);
    mode = mode_of(flags, ap);
    va_end(ap);
    return real_open64(fix_create(path, flags, buf), flags, mode);
}

int openat(int dirfd, const char *path, int flags, ...)
{
    char buf[PATH_MAX];
    va_list ap;
    mode_t mode;
    REAL(openat);
    va_start(ap, flags);
    mode = mode_of(flags, ap);
    va_end(ap);
    return real_openat(dirfd, fix_create(path, flags, buf), flags, mode);
}

int mkdir(const char *path, mode_t mode)
{
    char buf[PATH_MAX];
    const char *p = fix(path, buf);
    REAL(mkdir);
    if (p != path)
        make_parents(p);
    return real_mkdir(p, mode);
}

#define ONE_PATH(ret, name, params, args) \
    ret name params \
    { \
        char buf[PATH_MAX]; \
        const char *p = fix(path, buf); \
        REAL(name); \
        return real_##name args; \
    }

#define TWO_PATHS(name) \
    int name(const char *from, const char *to) \
    { \
        char buf1[PATH_MAX], buf2[PATH_MAX]; \
        REAL(name); \
        return real_##name(fix(from, buf1), fix(to, buf2)); \
    }

ONE_PATH(int, stat, (const char *path, struct stat *st), (p, st))
ONE_PATH(int, lstat, (const char *path, struct stat *st), (p, st))
ONE_PATH(int, stat64, (const char *path, struct stat64 *st), (p, st))
ONE_PATH(int, lstat64, (const char *path, struct stat64 *st), (p, st))
ONE_PATH(int, access, (const char *path, int mode), (p, mode))
ONE_PATH(int, rmdir, (const char *path), (p))
ONE_PATH(int, unlink, (const char *path), (p))
ONE_PATH(DIR *, opendir, (const char *path), (p))
ONE_PATH(int, chdir, (const char *path), (p))
ONE_PATH(int, chmod, (const char *path, mode_t mode), (p, mode))
ONE_PATH(int, utimes, (const char *path, const struct timeval times[2]), (p, times))
ONE_PATH(FILE *, fopen, (const char *path, const char *mode), (p, mode))
ONE_PATH(char *, realpath, (const char *path, char *resolved), (p, resolved))
TWO_PATHS(rename)
TWO_PATHS(link)
