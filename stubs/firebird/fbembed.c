/*
 * Stand-in for the Firebird 2.5 embedded client library (fbembed), which can't be had here.
 * It answers as Firebird 2.5 answers for every database that Firebird 3 can open: the on-disk
 * structure (ODS 12.0) is newer than the one it supports (11.2).
 */
#include <stdint.h>
#include <string.h>

typedef intptr_t ISC_STATUS;

#define isc_arg_end 0
#define isc_arg_gds 1
#define isc_arg_string 2
#define isc_arg_number 4
#define isc_wrong_ods 335544379

static char file_name[1024];

void isc_get_client_version(char *buffer)
{
    strcpy(buffer, "LI-V2.5.9 Firebird 2.5 stand-in");
}

ISC_STATUS isc_attach_database(ISC_STATUS *status, short name_length, const char *name,
                               void *handle, short dpb_length, const char *dpb)
{
    size_t length = name_length > 0 ? (size_t)name_length : strlen(name);
    if (length >= sizeof file_name)
        length = sizeof file_name - 1;
    memcpy(file_name, name, length);
    file_name[length] = '\0';

    ISC_STATUS vector[] = {
        isc_arg_gds, isc_wrong_ods,
        isc_arg_string, (ISC_STATUS)file_name,
        isc_arg_number, 12, isc_arg_number, 0,
        isc_arg_number, 11, isc_arg_number, 2,
        isc_arg_end
    };
    memcpy(status, vector, sizeof vector);
    return status[1];
}

int fb_shutdown(unsigned int timeout, const int reason)
{
    return 0;
}
