#include <dlfcn.h>
#include <signal.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

volatile int spins;
volatile int signals;

void never_called(void)
{
    spins = -1;
}

void on_signal(int signal)
{
    signals++;
}

int main(int argc, char **argv)
{
    const char *job = argc > 1 ? argv[1] : "";
    if (strcmp(job, "loop") == 0)
        for (;;)
        {
            spins++;
            usleep(1000);
        }
    if (strcmp(job, "abort") == 0)
        abort();
    if (strcmp(job, "usr1") == 0)
    {
        signal(SIGUSR1, on_signal);
        raise(SIGUSR1);
        return 0;
    }
    if (strcmp(job, "modules") == 0)
    {
        void *libm = dlopen("libm.so.6", RTLD_NOW);
        dlclose(libm);
        return 10;
    }
    int *nowhere = 0;
    return *nowhere;
}
