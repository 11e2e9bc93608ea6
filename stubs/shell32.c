/* Stand-in for Windows' shell32.dll: only SHOpenWithDialog, which Form1.DoOpenFileWith calls.
   Instead of the "Open With" dialog it starts the program named by the environment variable
   OPENWITH (default xdg-open) on the file, without waiting for it.
   Build: gcc -shared -fPIC -o libshell32.so shell32.c  (Mono finds it on LD_LIBRARY_PATH) */
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>

typedef struct {
	const uint16_t *cszFile;
	const uint16_t *cszClass;
	int oaifInFlags;
} OPENASINFO;

int SHOpenWithDialog(void *owner, OPENASINFO *info)
{
	const uint16_t *s = info->cszFile;
	size_t n = 0;
	while (s[n]) n++;
	char *path = malloc(n * 3 + 1), *p = path;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) *p++ = c;
		else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
		else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
	}
	*p = 0;
	const char *program = getenv("OPENWITH");
	if (program == NULL || *program == 0) program = "xdg-open";
	pid_t pid = fork();
	if (pid == 0) {
		/* a grandchild runs the program, so that nobody has to wait for it */
		if (fork() == 0) {
			execlp(program, program, path, (char *)NULL);
			_exit(127);
		}
		_exit(0);
	}
	if (pid > 0) waitpid(pid, NULL, 0);
	free(path);
	return 0;
}
