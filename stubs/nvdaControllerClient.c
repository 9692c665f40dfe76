/* Stand-in for NVDA's controller client (nvdaControllerClient.dll), built as a Linux shared object
   under that name, with the three functions that SubtitleBridge calls. There is no NVDA here: it is
   reported running unless STUB_NVDA_RUNNING is 0, and what it is asked to say or cancel goes to
   stderr, since stdout belongs to Chrome's protocol. */
#include <stdio.h>
#include "utf16.h"

int nvdaController_testIfRunning(void)
{
    const char *running = getenv("STUB_NVDA_RUNNING");
    return running && strcmp(running, "0") == 0 ? 1 : 0;
}

int nvdaController_cancelSpeech(void)
{
    fputs("NVDA: cancelSpeech\n", stderr);
    return 0;
}

int nvdaController_speakSsml(const uint16_t *ssml, int symbolLevel, int priority, int asynchronous)
{
    char *text = ssml ? to_utf8(ssml) : NULL;
    fprintf(stderr, "NVDA: speakSsml(%d, %d, %d) %s\n", symbolLevel, priority, asynchronous, text ? text : "");
    fflush(stderr);
    free(text);
    return 0;
}
