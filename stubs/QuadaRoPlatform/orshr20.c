/* Stand-in for the QuadaRo platform's native orshr20.dll, for Linux runs (built as liborshr20.dll.so):
   TSGetFullProductVersion writes the installed platform's version, read from the file
   /etc/quadaro/product-version, as UTF-16 chars, NUL-terminated within size ("" when there is none). */
#include <stdio.h>
#include <stdint.h>

void TSGetFullProductVersion(uint16_t *buffer, int size)
{
	int length = 0;
	FILE *file;
	if (size <= 0)
		return;
	file = fopen("/etc/quadaro/product-version", "r");
	if (file != NULL)
	{
		int c;
		while (length < size - 1 && (c = fgetc(file)) != EOF && c != '\n' && c != '\r')
			buffer[length++] = (uint16_t)c;
		fclose(file);
	}
	buffer[length] = 0;
}
