/* Stand-in for the vendor's apps (SACpl.exe, MicTray64.exe, Flow.exe): takes any arguments and
 * waits until it is killed. Not part of the product. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
