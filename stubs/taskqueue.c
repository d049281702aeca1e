/* Stand-in for the TaskQueuePanel and TaskQueueServer programs, which this machine lacks. Built
   under those names (and as TaskQueuePanel.exe in the Panel folder), it notes its process id in
   started.txt in its working folder and waits until it is killed. */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    FILE *note = fopen("started.txt", "a");
    fprintf(note, "%d\n", (int)getpid());
    fclose(note);
    for(;;)
    {
        pause();
    }
}
