/*
 * Stand-in for BLEDevice.dll, the maker's BLE scanner. The BLE devices in range are the input
 * file "ble" in the folder named by VPRINTTOOLS_STATE, one "name,model,address12hex" line each;
 * NextBLE hands them back one by one as UTF-16 text.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static FILE *scan;

int BeginBLE(void)
{
    char path[1024];
    const char *state = getenv("VPRINTTOOLS_STATE");
    if (state == NULL)
        return 0;
    snprintf(path, sizeof path, "%s/ble", state);
    scan = fopen(path, "r");
    return scan != NULL;
}

/* The buffer holds 160 UTF-16 characters; the lines are ASCII. */
int NextBLE(uint16_t *buffer)
{
    char line[160];
    while (scan != NULL && fgets(line, sizeof line, scan) != NULL)
    {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == 0)
            continue;
        int i = 0;
        for (; line[i]; i++)
            buffer[i] = (unsigned char)line[i];
        buffer[i] = 0;
        return 1;
    }
    return 0;
}

void EndBLE(void)
{
    if (scan != NULL)
        fclose(scan);
    scan = NULL;
}
