/* Shared declarations of the SipClientLib stand-in (see sipclient.c). */
#ifndef SIPCLIENT_H
#define SIPCLIENT_H
#include <stdint.h>

typedef uint16_t wchar16;

/* A new UTF-8 copy of a UTF-16 string (NULL gives ""); the caller frees it. */
char *u8dup(const wchar16 *w);
/* Copies a UTF-8 string into a UTF-16 buffer of size characters, terminated. */
void u16copy(const char *s, wchar16 *out, int size);

#endif
