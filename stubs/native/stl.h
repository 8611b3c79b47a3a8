/* Shared by the native stand-ins in this folder (not a stand-in itself): reads an STL file and
   switches the calling thread to '.' decimal points while a stand-in parses or writes numbers. */
#ifndef STUBS_STL_H
#define STUBS_STL_H

#define _GNU_SOURCE
#include <locale.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

/* Makes the calling thread use the C locale's numbers; returns the locale to give back. */
static inline locale_t use_c_numbers(void)
{
    static locale_t c_locale;
    if (!c_locale)
        c_locale = newlocale(LC_ALL_MASK, "C", (locale_t)0);
    return uselocale(c_locale);
}

/* Reads a binary or an ASCII STL file. A file whose length is 84 bytes plus 50 per facet counted
   in its header is binary; otherwise it must be text starting with "solid". Sets *vertices to 9
   floats per facet (free() it) and returns the number of facets, or -1 when the file cannot be
   read. */
static inline long read_stl(const char *path, float **vertices)
{
    FILE *file = fopen(path, "rb");
    if (!file)
        return -1;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    char *data = malloc(size + 1);
    if (!data || fread(data, 1, size, file) != (size_t)size) {
        fclose(file);
        free(data);
        return -1;
    }
    fclose(file);
    data[size] = 0;

    long count = -1;
    uint32_t binary_count = 0;
    if (size >= 84)
        memcpy(&binary_count, data + 80, 4);
    if (size >= 84 && 84 + 50L * binary_count == size) {
        count = binary_count;
        *vertices = malloc(sizeof(float) * 9 * (count + 1));
        for (long i = 0; i < count; i++)
            memcpy(*vertices + 9 * i, data + 84 + 50 * i + 12, 36);
    } else {
        char *text = data;
        while (*text == ' ' || *text == '\t' || *text == '\r' || *text == '\n')
            text++;
        if (strncmp(text, "solid", 5) == 0) {
            long used = 0, allocated = 64;
            float *v = malloc(sizeof(float) * allocated);
            char *at = text;
            int bad = 0;
            while (!bad && (at = strstr(at, "vertex")) != NULL) {
                at += 6;
                if (used + 3 > allocated) {
                    allocated *= 2;
                    v = realloc(v, sizeof(float) * allocated);
                }
                for (int k = 0; k < 3 && !bad; k++) {
                    char *end;
                    v[used++] = strtof(at, &end);
                    bad = (end == at);
                    at = end;
                }
            }
            if (!bad && used % 9 == 0) {
                count = used / 9;
                *vertices = v;
            } else {
                free(v);
            }
        }
    }
    free(data);
    return count;
}

#endif
