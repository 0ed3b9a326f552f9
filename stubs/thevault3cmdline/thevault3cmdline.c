/*
 * Stands in for the vault command-line program (thevault3cmdline.exe) that MainLibrary.Login
 * copies to <username>.exe and starts in the user's folder with redirected standard input.
 * Native, so the process keeps the user's name (Process.GetProcessesByName finds it).
 * It appends each line it reads (without \r) to vault.log in its working folder, flushed
 * per line, and ends when its input closes or it is killed.
 * Build: gcc -O2 -o thevault3cmdline.exe thevault3cmdline.c
 */
#include <stdio.h>
#include <string.h>

int main(void)
{
	char line[4096];
	FILE *log = fopen("vault.log", "a");
	if (!log)
		return 1;
	while (fgets(line, sizeof line, stdin)) {
		line[strcspn(line, "\r\n")] = 0;
		fprintf(log, "%s\n", line);
		fflush(log);
	}
	fclose(log);
	return 0;
}
