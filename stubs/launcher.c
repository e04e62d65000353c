/* Stand-in for GaldaRex.exe as Windows starts it: a native program that hosts Mono and runs
 * GaldaRex.exe, lying beside it, with its own arguments. So Process.GetCurrentProcess().MainModule
 * is this launcher, and the hidden --cleanup-rdp copy that the program starts from it runs. */
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/environment.h>
#include <mono/metadata/mono-config.h>

int main(int argc, char **argv)
{
    char path[PATH_MAX];
    ssize_t length = readlink("/proc/self/exe", path, sizeof path - 32);
    if (length <= 0) return 1;
    path[length] = 0;
    strcpy(strrchr(path, '/') + 1, "GaldaRex.exe");
    mono_config_parse(NULL);
    MonoDomain *domain = mono_jit_init(path);
    MonoAssembly *assembly = mono_domain_assembly_open(domain, path);
    if (!assembly) { fprintf(stderr, "cannot open %s\n", path); return 1; }
    argv[0] = path;
    mono_jit_exec(domain, assembly, argc, argv);
    int result = mono_environment_exitcode_get();
    mono_jit_cleanup(domain);
    return result;
}
