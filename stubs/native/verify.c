/* Stand-in for the native mesh checker verify.dll. verify checks that every edge of the STL
   (binary or ASCII) is shared by exactly two facets, counting vertices at the same position as
   one, and writes the report "<STL without extension>.vmf", whose last line ends "was GOOD" or
   "was BAD", and the fixed model to its second argument: the STL as it is, as nothing is
   repaired. It returns 1 for a good mesh, 0 for a bad one and -1 when the STL cannot be read.
   The progress and abort entries only record their values. */
#include "stl.h"

static double verify_progress;
static int verify_aborted;

double GetVerifyProgress(void) { return verify_progress; }
void ClearVerifyProgress(void) { verify_progress = 0; }
void verifyAbort(int abortState) { verify_aborted = abortState; }

typedef struct { float x, y, z; long index; } point;
typedef struct { long a, b; } edge;

static int compare_points(const void *p, const void *q)
{
    const point *a = p, *b = q;
    if (a->x != b->x) return a->x < b->x ? -1 : 1;
    if (a->y != b->y) return a->y < b->y ? -1 : 1;
    if (a->z != b->z) return a->z < b->z ? -1 : 1;
    return 0;
}

static int compare_edges(const void *p, const void *q)
{
    const edge *a = p, *b = q;
    if (a->a != b->a) return a->a < b->a ? -1 : 1;
    if (a->b != b->b) return a->b < b->b ? -1 : 1;
    return 0;
}

/* argv: program name, STL file, output file, "-vmf". */
int verify(int argc, char **argv)
{
    if (argc < 2)
        return -1;
    locale_t old = use_c_numbers();
    verify_progress = 0;
    float *v = NULL;
    long facets = read_stl(argv[1], &v);
    if (facets < 0) {
        uselocale(old);
        return -1;
    }
    /* Number the distinct vertex positions, then count the facets on each edge. */
    long n = facets * 3;
    point *points = malloc(sizeof(point) * (n + 1));
    long *ids = malloc(sizeof(long) * (n + 1));
    for (long i = 0; i < n; i++) {
        points[i].x = v[3 * i]; points[i].y = v[3 * i + 1]; points[i].z = v[3 * i + 2];
        points[i].index = i;
    }
    qsort(points, n, sizeof(point), compare_points);
    for (long i = 0, id = -1; i < n; i++) {
        if (i == 0 || compare_points(&points[i - 1], &points[i]) != 0)
            id++;
        ids[points[i].index] = id;
    }
    edge *edges = malloc(sizeof(edge) * (n + 1));
    for (long f = 0; f < facets; f++) {
        for (int e = 0; e < 3; e++) {
            long a = ids[3 * f + e], b = ids[3 * f + (e + 1) % 3];
            edges[3 * f + e].a = a < b ? a : b;
            edges[3 * f + e].b = a < b ? b : a;
        }
    }
    qsort(edges, n, sizeof(edge), compare_edges);
    long bad_edges = 0, distinct_edges = 0;
    for (long i = 0; i < n;) {
        long j = i;
        while (j < n && compare_edges(&edges[i], &edges[j]) == 0)
            j++;
        distinct_edges++;
        if (j - i != 2)
            bad_edges++;
        i = j;
    }
    int good = (facets > 0 && bad_edges == 0 && !verify_aborted);

    char report[4096];
    snprintf(report, sizeof report, "%s", argv[1]);
    char *dot = strrchr(report, '.');
    if (dot && !strchr(dot, '/') && !strchr(dot, '\\'))
        *dot = 0;
    strncat(report, ".vmf", sizeof report - strlen(report) - 1);
    FILE *out = fopen(report, "w");
    if (out) {
        fprintf(out, "Facets: %ld\nEdges: %ld\nEdges not shared by exactly two facets: %ld\n",
                facets, distinct_edges, bad_edges);
        fprintf(out, "Verification of %s was %s\n", argv[1], good ? "GOOD" : "BAD");
        fclose(out);
    }
    if (argc >= 3) {
        FILE *in = fopen(argv[1], "rb"), *fixed = fopen(argv[2], "wb");
        char buffer[4096];
        size_t n;
        while (in && fixed && (n = fread(buffer, 1, sizeof buffer, in)) > 0)
            fwrite(buffer, 1, n, fixed);
        if (in) fclose(in);
        if (fixed) fclose(fixed);
    }
    free(points);
    free(ids);
    free(edges);
    free(v);
    verify_progress = 100;
    uselocale(old);
    return good ? 1 : 0;
}
