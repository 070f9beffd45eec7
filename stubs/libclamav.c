/* Stand-in for the maker's Windows build of libclamav.dll, which can't be had here:
 * the three entry points Program imports by ordinal (bound in App.config), handing the
 * work on to Debian's libclamav. */
#include <stdio.h>
#include <fcntl.h>
#include <clamav.h>
#undef safe_open

void *optparse(const char *cfgfile, int argc, char **argv, int verbose, int toolmask, int ignore, void *oldopts)
{
    static int parsed;
    int i;

    for (i = 1; i < argc; i++) {
        if (argv[i][0] == '-') {
            if (verbose)
                fprintf(stderr, "ERROR: Unknown option %s\n", argv[i]);
            return NULL;
        }
    }
    return &parsed;
}

int safe_open(const char *path, int flags)
{
    return open(path, flags & ~0x8000);
}

int scandesc(int desc, unsigned long int *scanned, unsigned int scanoptions, const char *dir, const char *FileName)
{
    struct cl_scan_options options = {0};
    const char *virname = NULL;
    struct cl_engine *engine;
    char tmpdir[4096];
    char *p;
    int ret;

    if ((ret = cl_init(CL_INIT_DEFAULT)) != CL_SUCCESS)
        return ret;
    if (!(engine = cl_engine_new()))
        return CL_EMEM;
    snprintf(tmpdir, sizeof(tmpdir), "%s", dir);
    for (p = tmpdir; *p; p++)
        if (*p == '\\')
            *p = '/';
    cl_engine_set_str(engine, CL_ENGINE_TMPDIR, tmpdir);
    cl_engine_set_num(engine, CL_ENGINE_KEEPTMP, 1);
    if ((ret = cl_engine_compile(engine)) == CL_SUCCESS) {
        if (scanoptions & 0x20)
            options.parse |= CL_SCAN_PARSE_PE;
        ret = cl_scandesc_callback(desc, FileName, &virname, scanned, engine, &options, NULL);
    }
    cl_engine_free(engine);
    return ret;
}
