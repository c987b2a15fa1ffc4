/*
 * Stand-in for the CAD program, acad.exe, which is not rebuilt: a native program, so that the
 * IDE finds it by its name among the machine's processes. It prints its arguments and working
 * folder and the modules that acad.rx in that folder names (those it would load), then runs until
 * it is terminated. The same lines go to acad.log in the working folder.
 */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

static FILE *gLog;

static void say(const char *sFormat, const char *sText)
{
	printf(sFormat, sText);
	if (gLog)
		fprintf(gLog, sFormat, sText);
}

int main(int argc, char **argv)
{
	char sFolder[PATH_MAX], sLine[1024];
	FILE *oRx;
	int i;

	gLog = fopen("acad.log", "w");
	if (!getcwd(sFolder, sizeof sFolder))
		strcpy(sFolder, "?");
	say("acad.exe stand-in, working folder %s\n", sFolder);
	for (i = 1; i < argc; i++)
		say("argument: %s\n", argv[i]);

	oRx = fopen("acad.rx", "r");
	if (oRx)
	{
		while (fgets(sLine, sizeof sLine, oRx))
		{
			sLine[strcspn(sLine, "\r\n")] = 0;
			if (*sLine)
				say("loads: %s\n", sLine);
		}
		fclose(oRx);
	}
	else
		say("%s", "no acad.rx: no module to load\n");

	fflush(stdout);
	if (gLog)
		fclose(gLog);
	for (;;)
		pause();
	return 0;
}
