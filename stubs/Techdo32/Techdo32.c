/* Stands in for Techdo32.dll, the product's native help library (not in the repository), for the
 * calls the runtime manager and the equipment editor make: Html5HelpInitialize remembers the default
 * HTML help page, Html5HelpTopicAsString and Html5HelpTopicAsInt open that page (at the topic, when
 * one is given) in the desktop's browser through xdg-open. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static char default_page[4096];

void Html5HelpInitialize(const char *defaultHtmlFilePath)
{
    size_t i;
    snprintf(default_page, sizeof default_page, "%s", defaultHtmlFilePath ? defaultHtmlFilePath : "");
    for (i = 0; default_page[i]; i++)
        if (default_page[i] == '\\')
            default_page[i] = '/';
}

void Html5HelpTopicAsString(const char *topic)
{
    char target[4200];
    pid_t pid;
    if (!default_page[0])
        return;
    if (topic && topic[0])
        snprintf(target, sizeof target, "file://%s#%s", default_page, topic);
    else
        snprintf(target, sizeof target, "file://%s", default_page);
    pid = fork();
    if (pid == 0) {
        execlp("xdg-open", "xdg-open", target, (char *)NULL);
        _exit(127);
    }
}

void Html5HelpTopicAsInt(int topic)
{
    char text[32];
    snprintf(text, sizeof text, "%d", topic);
    Html5HelpTopicAsString(text);
}
