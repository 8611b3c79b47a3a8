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

/* Reads a binary or an ASCII STL file, or a work STL as cubifyit's WriteSTL writes it (80-byte
   header, 4 zero bytes, the facet count, the facets, zeros up to a multiple of 8 bytes). A file
   whose length is 84 bytes plus 50 per facet counted in its header is binary; otherwise it must be
   text starting with "solid". Sets *vertices to 9 floats per facet (free() it) and returns the
   number of facets, or -1 when the file cannot be read. */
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

    long count = -1, start = 84;
    uint32_t binary_count = 0, work_count = 0;
    if (size >= 88)
        memcpy(&work_count, data + 84, 4);
    if (size >= 84)
        memcpy(&binary_count, data + 80, 4);
    if (size >= 84 && 84 + 50L * binary_count == size)
        count = binary_count;
    else if (binary_count == 0 && size >= 88 + 50L * work_count && size < 96 + 50L * work_count) {
        count = work_count;
        start = 88;
    }
    if (count >= 0) {
        *vertices = malloc(sizeof(float) * 9 * (count + 1));
        for (long i = 0; i < count; i++)
            memcpy(*vertices + 9 * i, data + start + 50 * i + 12, 36);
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
