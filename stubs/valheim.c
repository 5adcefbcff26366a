/* STAND-IN for Valheim, which these machines lack. Built by stubs/steam's build into valheim.exe,
   a native program, because the launcher finds the running game by its process name and Mono
   names every managed process mono-sgen. It writes its command line, one argument a line, to
   valheim.args beside itself and stays up until stopped, as the game does. */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv) {
    char path[PATH_MAX];
    ssize_t length = readlink("/proc/self/exe", path, sizeof path - 16);
    if (length < 0) return 1;
    path[length] = '\0';
    strcpy(strrchr(path, '/') + 1, "valheim.args");
    FILE *out = fopen(path, "w");
    if (out == NULL) return 1;
    for (int i = 0; i < argc; i++) fprintf(out, "%s\n", argv[i]);
    fclose(out);
    for (;;) pause();
}
