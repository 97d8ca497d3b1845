/* Stand-in for the two kernel32 calls that PyramidTool makes, so that Mono serves them on Linux. */
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

int GetFileAttributesA(const char *path)
{
	struct stat info;
	if (stat(path, &info) != 0)
		return -1;
	return S_ISDIR(info.st_mode) ? 0x10 : 0x80;
}

int GetTempPathA(int size, char *buffer)
{
	const char *dir = getenv("TMPDIR");
	if (dir == NULL || *dir == 0)
		dir = "/tmp";
	int length = strlen(dir);
	int slash = dir[length - 1] != '/';
	if (length + slash >= size)
		return length + slash + 1;
	strcpy(buffer, dir);
	if (slash)
		strcpy(buffer + length, "/");
	return length + slash;
}
