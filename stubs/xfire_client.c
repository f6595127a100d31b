/* Stand-in for the client program that the updater ends and launches.
   Built with cc into Xfire.exe: it says that it started, then waits until it is ended. */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    printf("Client stand-in started (pid %d)\n", (int)getpid());
    fflush(stdout);
    for (;;)
        pause();
}
