/* Stand-in for the native slicer zslicent.dll. zsliceAPI reads the parameter file that
   Model.CreateSliceParamsFile writes, cuts the work STL's facets at each layer and writes the
   cuts, chained into contours, to the sli file, on a thread of its own; the other entries report
   its progress. Layer i (from 1) has Z = i x layer thickness and is cut at (i - 0.5) x layer
   thickness. No fill, offsets or compensation are computed.

   Parameter file (.crg), one "key value" per line: stl <work STL>, sli <sli file>,
   message <message file>, type <STL|STL_SUPPORTS>, layer_thickness <mm>, raft <0|1>; the raft
   flag is handed on to the slice file for the build writer.
   Slice file (.sli), text with '.' decimals:
       sli 1
       type <STL|STL_SUPPORTS>
       layer_thickness <t>
       raft <0|1>
       layers <n>
   then for each layer "layer <i> <z> <contours>", and for each contour "contour <points>"
   followed by one "x y" line per point (a closed contour ends on its first point). */
#include "stl.h"
#include <math.h>
#include <pthread.h>

static int current_layer, total_layers, slice_status, abort_slice;
static pthread_t worker;
static int worker_started;
static char crg_path[4096];

typedef struct { float x[2], y[2]; int used; } segment;

static void set_progress(int current, int total)
{
    __atomic_store_n(&total_layers, total, __ATOMIC_SEQ_CST);
    __atomic_store_n(&current_layer, current, __ATOMIC_SEQ_CST);
}

/* Cuts each facet at height z into a segment; returns how many segments were made. */
static int cut_layer(const float *v, long facets, float z, segment *segments)
{
    int count = 0;
    for (long f = 0; f < facets; f++) {
        const float *p = v + 9 * f;
        float px[2], py[2];
        int found = 0;
        for (int e = 0; e < 3 && found < 2; e++) {
            const float *a = p + 3 * e, *b = p + 3 * ((e + 1) % 3);
            if ((a[2] < z) == (b[2] < z))
                continue;
            float t = (z - a[2]) / (b[2] - a[2]);
            px[found] = a[0] + t * (b[0] - a[0]);
            py[found] = a[1] + t * (b[1] - a[1]);
            found++;
        }
        if (found == 2 && (px[0] != px[1] || py[0] != py[1])) {
            segment *s = &segments[count++];
            s->x[0] = px[0]; s->y[0] = py[0];
            s->x[1] = px[1]; s->y[1] = py[1];
            s->used = 0;
        }
    }
    return count;
}

static int same_point(float x1, float y1, float x2, float y2)
{
    return fabsf(x1 - x2) < 1e-4f && fabsf(y1 - y2) < 1e-4f;
}

/* Chains the segments end to end into contours and writes them; returns the contour count. */
static int write_contours(FILE *sli, segment *segments, int count, float *xs, float *ys)
{
    int contours = 0;
    for (int start = 0; start < count; start++) {
        if (segments[start].used)
            continue;
        segments[start].used = 1;
        int points = 0;
        xs[points] = segments[start].x[0]; ys[points++] = segments[start].y[0];
        xs[points] = segments[start].x[1]; ys[points++] = segments[start].y[1];
        int linked = 1;
        while (linked && !same_point(xs[0], ys[0], xs[points - 1], ys[points - 1])) {
            linked = 0;
            for (int i = start + 1; i < count && !linked; i++) {
                segment *s = &segments[i];
                for (int end = 0; end < 2 && !s->used; end++) {
                    if (same_point(s->x[end], s->y[end], xs[points - 1], ys[points - 1])) {
                        xs[points] = s->x[1 - end]; ys[points++] = s->y[1 - end];
                        s->used = linked = 1;
                    }
                }
            }
        }
        fprintf(sli, "contour %d\n", points);
        for (int i = 0; i < points; i++)
            fprintf(sli, "%.4f %.4f\n", xs[i], ys[i]);
        contours++;
    }
    return contours;
}

static int slice(FILE *message)
{
    char stl[4096] = "", sli_path[4096] = "", type[64] = "STL", line[4200], key[64], value[4096];
    float thickness = 0;
    int raft = 0;
    FILE *crg = fopen(crg_path, "r");
    if (!crg) {
        fprintf(message, "Cannot open parameter file %s\n", crg_path);
        return 1;
    }
    while (fgets(line, sizeof line, crg)) {
        if (sscanf(line, "%63s %4095[^\r\n]", key, value) != 2)
            continue;
        if (strcmp(key, "stl") == 0) strcpy(stl, value);
        else if (strcmp(key, "sli") == 0) strcpy(sli_path, value);
        else if (strcmp(key, "type") == 0) sscanf(value, "%63s", type);
        else if (strcmp(key, "layer_thickness") == 0) thickness = strtof(value, NULL);
        else if (strcmp(key, "raft") == 0) raft = atoi(value);
    }
    fclose(crg);
    if (thickness <= 0) {
        fprintf(message, "No layer thickness in %s\n", crg_path);
        return 1;
    }
    float *v = NULL;
    long facets = read_stl(stl, &v);
    if (facets < 0) {
        fprintf(message, "Cannot read STL file %s\n", stl);
        return 1;
    }
    float top = 0;
    for (long i = 0; i < facets * 3; i++)
        if (v[3 * i + 2] > top)
            top = v[3 * i + 2];
    int layers = (facets > 0) ? (int)floorf(top / thickness + 0.5f) : 0;
    FILE *sli = fopen(sli_path, "w");
    if (!sli) {
        fprintf(message, "Cannot write slice file %s\n", sli_path);
        free(v);
        return 1;
    }
    fprintf(sli, "sli 1\ntype %s\nlayer_thickness %.5f\nraft %d\nlayers %d\n", type, thickness, raft, layers);
    set_progress(1, layers);
    segment *segments = malloc(sizeof(segment) * (facets + 1));
    float *xs = malloc(sizeof(float) * (facets + 2)), *ys = malloc(sizeof(float) * (facets + 2));
    int status = 0;
    for (int i = 1; i <= layers; i++) {
        if (__atomic_load_n(&abort_slice, __ATOMIC_SEQ_CST)) {
            fprintf(message, "Slicing aborted at layer %d\n", i);
            status = 2;
            break;
        }
        int count = cut_layer(v, facets, (i - 0.5f) * thickness, segments);
        long at = ftell(sli);
        fprintf(sli, "layer %d %.3f %8d\n", i, i * thickness, 0);
        int contours = write_contours(sli, segments, count, xs, ys);
        long end = ftell(sli);
        fseek(sli, at, SEEK_SET);
        fprintf(sli, "layer %d %.3f %8d\n", i, i * thickness, contours);
        fseek(sli, end, SEEK_SET);
        set_progress(i, layers);
    }
    if (status == 0)
        fprintf(message, "Sliced %d layers from %s\n", layers, stl);
    free(segments);
    free(xs);
    free(ys);
    free(v);
    return (fclose(sli) == 0) ? status : 1;
}

static void *slice_thread(void *unused)
{
    (void)unused;
    locale_t old = use_c_numbers();
    char message_path[4096] = "", line[4200];
    FILE *crg = fopen(crg_path, "r");
    while (crg && fgets(line, sizeof line, crg))
        sscanf(line, "message %4095[^\r\n]", message_path);
    if (crg)
        fclose(crg);
    FILE *message = message_path[0] ? fopen(message_path, "w") : NULL;
    int status = slice(message ? message : stderr);
    if (message)
        fclose(message);
    uselocale(old);
    /* Done: the layer reported is the last one, and at least 1, so that a poller waiting for the
       first layer also ends on an empty model. */
    int total = __atomic_load_n(&total_layers, __ATOMIC_SEQ_CST);
    __atomic_store_n(&slice_status, status, __ATOMIC_SEQ_CST);
    set_progress(total > 1 ? total : 1, total);
    return NULL;
}

/* Waits until the slicer is done (millisec is not used) and returns its status. */
int waitForSliceToComplete(int millisec)
{
    (void)millisec;
    if (worker_started) {
        pthread_join(worker, NULL);
        worker_started = 0;
    }
    return __atomic_load_n(&slice_status, __ATOMIC_SEQ_CST);
}

/* Starts slicing the parameter file's model; returns 0 once the slicer has started. */
int zsliceAPI(const char *crg)
{
    waitForSliceToComplete(0);
    snprintf(crg_path, sizeof crg_path, "%s", crg);
    __atomic_store_n(&slice_status, -1, __ATOMIC_SEQ_CST);
    set_progress(0, 0);
    if (pthread_create(&worker, NULL, slice_thread, NULL) != 0) {
        slice_thread(NULL);
        return 0;
    }
    worker_started = 1;
    return 0;
}

int getCurrentLayerAPI(void) { return __atomic_load_n(&current_layer, __ATOMIC_SEQ_CST); }
int getTotalLayersAPI(void) { return __atomic_load_n(&total_layers, __ATOMIC_SEQ_CST); }
/* 0 when the last slicing succeeded, 1 on an error, 2 when aborted, -1 while it runs. */
int getSliceStatusAPI(void) { return __atomic_load_n(&slice_status, __ATOMIC_SEQ_CST); }
void zsliceAbortAPI(int abort) { __atomic_store_n(&abort_slice, abort, __ATOMIC_SEQ_CST); }
