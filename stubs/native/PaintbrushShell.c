/* Stand-in for the native shell separation library PaintbrushShell.dll. It is plain: it keeps the
   model's triangles (InitCTL, AddCTLTri, CompleteCTL) and which of them are painted, and makes
   no new geometry. The brush covers the hit triangle and every triangle whose centre lies within
   the brush size times the mean edge length of the model from its centre. ExtractShellBorders
   chains the edges a painted triangle shares with no other painted one (on a closed mesh, the
   edges between painted and unpainted triangles; vertices match when their coordinates are equal)
   into closed loops, the borders. A border's concave vertices are its loop's vertices in order as
   found; its filtered vertices are the same with, when the filter is on, each vertex that lies on
   the straight line between its neighbours dropped; after FindTriIntersctns its triangle
   intersections are its loop's edges, two points each. InitCTL, ClearTriangles (so InitShell),
   ClearShellAfterCuttingMesh and ClearAfterExtractingBorders forget the borders. CutMesh cuts
   nothing: the painted triangles become the shell as they are (Update_CTL_Shell gives them the
   shell number), and TessellateHoles fills no holes but keeps the shell, which Save_Shells
   writes, with every shell kept before, to the file it is given as one binary STL. */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define SELECTED_TRI 2147483647 /* painted triangle; 0 is a triangle in no shell */

typedef struct { double v[9]; int attribute; } triangle;

static triangle *triangles, *shells;
static int triangle_count, triangle_capacity, shell_count;
static int shell_no = 1, brush_size = 1;
static double mean_edge;
static double *border_vtx;  /* every border's vertices one after another, 3 doubles each */
static char *border_kept;   /* per border vertex: 1 when the filter keeps it */
static int *border_first;   /* border b has the vertices border_first[b] to border_first[b + 1] - 1 */
static int border_count, intersections_found;

static void forget_borders(void)
{
    free(border_vtx);
    free(border_kept);
    free(border_first);
    border_vtx = NULL;
    border_kept = NULL;
    border_first = NULL;
    border_count = 0;
    intersections_found = 0;
}

void InitCTL(int NoOfTriangles, int NoOfVertices)
{
    (void)NoOfVertices;
    forget_borders();
    free(triangles);
    triangle_capacity = NoOfTriangles > 0 ? NoOfTriangles : 0;
    triangles = malloc(sizeof(triangle) * (triangle_capacity + 1));
    triangle_count = 0;
}

/* Returns 1 when more triangles come than InitCTL announced. */
int AddCTLTri(double Vtx0_X, double Vtx0_Y, double Vtx0_Z, double Vtx1_X, double Vtx1_Y, double Vtx1_Z,
              double Vtx2_X, double Vtx2_Y, double Vtx2_Z)
{
    if (!triangles || triangle_count >= triangle_capacity)
        return 1;
    triangle *t = &triangles[triangle_count++];
    double v[9] = { Vtx0_X, Vtx0_Y, Vtx0_Z, Vtx1_X, Vtx1_Y, Vtx1_Z, Vtx2_X, Vtx2_Y, Vtx2_Z };
    memcpy(t->v, v, sizeof v);
    t->attribute = 0;
    return 0;
}

void CompleteCTL(void)
{
    double sum = 0;
    for (int i = 0; i < triangle_count; i++)
        for (int e = 0; e < 3; e++) {
            const double *a = &triangles[i].v[3 * e], *b = &triangles[i].v[3 * ((e + 1) % 3)];
            sum += sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]));
        }
    mean_edge = triangle_count > 0 ? sum / (3.0 * triangle_count) : 0;
}

int CreateSegmentedTriangleArray(void) { return 0; }

int GetCTL_NoOfTriangles(void) { return triangle_count; }

void GetCTLTriangle(int TriIdx, double *Vtx0_X, double *Vtx0_Y, double *Vtx0_Z, double *Vtx1_X, double *Vtx1_Y,
                    double *Vtx1_Z, double *Vtx2_X, double *Vtx2_Y, double *Vtx2_Z, int *Attribute)
{
    if (TriIdx < 0 || TriIdx >= triangle_count)
        return;
    const triangle *t = &triangles[TriIdx];
    *Vtx0_X = t->v[0]; *Vtx0_Y = t->v[1]; *Vtx0_Z = t->v[2];
    *Vtx1_X = t->v[3]; *Vtx1_Y = t->v[4]; *Vtx1_Z = t->v[5];
    *Vtx2_X = t->v[6]; *Vtx2_Y = t->v[7]; *Vtx2_Z = t->v[8];
    *Attribute = t->attribute;
}

/* Unpaints every painted triangle and forgets the borders. */
void ClearTriangles(void)
{
    forget_borders();
    for (int i = 0; i < triangle_count; i++)
        if (triangles[i].attribute == SELECTED_TRI)
            triangles[i].attribute = 0;
}

/* Starts an empty shell numbered one past every shell in the triangles and the kept shells. */
int InitShell(void)
{
    int highest = 0;
    for (int i = 0; i < triangle_count; i++)
        if (triangles[i].attribute != SELECTED_TRI && triangles[i].attribute > highest)
            highest = triangles[i].attribute;
    for (int i = 0; i < shell_count; i++)
        if (shells[i].attribute > highest)
            highest = shells[i].attribute;
    shell_no = highest + 1;
    ClearTriangles();
    return 0;
}

int GetShellNo(void) { return shell_no; }

void ChangePaintbrushSize(int dSize)
{
    brush_size += dSize;
    if (brush_size < 0)
        brush_size = 0;
}

static void centre(const triangle *t, double *c)
{
    for (int k = 0; k < 3; k++)
        c[k] = (t->v[k] + t->v[3 + k] + t->v[6 + k]) / 3;
}

static int under_brush(int seed, int i)
{
    if (i == seed)
        return 1;
    double a[3], b[3], r = brush_size * mean_edge;
    centre(&triangles[seed], a);
    centre(&triangles[i], b);
    return (a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]) <= r * r;
}

/* Lists the triangles under the brush whose attribute is from (all when from is -1) and sets it
   to to. */
static void brush(int *out, int *count, int seed, int from, int to)
{
    *count = 0;
    if (seed < 0 || seed >= triangle_count)
        return;
    for (int i = 0; i < triangle_count; i++)
        if ((from < 0 || triangles[i].attribute == from) && under_brush(seed, i)) {
            out[(*count)++] = i;
            if (from >= 0)
                triangles[i].attribute = to;
        }
}

void GetBrushDotTri(int *BrushDotTri, int *NoOfBrushDotTriAdded, int SeedTriangleIdx)
{
    brush(BrushDotTri, NoOfBrushDotTriAdded, SeedTriangleIdx, -1, 0);
}

void AddBrushRegion(int *AddedBrushTri, int *NoOfBrushTriAdded, int SeedTriangleIdx)
{
    brush(AddedBrushTri, NoOfBrushTriAdded, SeedTriangleIdx, 0, SELECTED_TRI);
}

void EraseBrushRegion(int *ErasedBrushTri, int *NoOfBrushTriErased, int SeedTriangleIdx)
{
    brush(ErasedBrushTri, NoOfBrushTriErased, SeedTriangleIdx, SELECTED_TRI, 0);
}

static int same(const double *a, const double *b) { return a[0] == b[0] && a[1] == b[1] && a[2] == b[2]; }

static const double *corner(int t, int k) { return &triangles[t].v[3 * (k % 3)]; }

/* Returns 1 when a painted triangle other than t has the edge from a to b, either way round. */
static int painted_edge(int t, const double *a, const double *b)
{
    for (int j = 0; j < triangle_count; j++)
        if (j != t && triangles[j].attribute == SELECTED_TRI)
            for (int k = 0; k < 3; k++)
                if ((same(corner(j, k), a) && same(corner(j, k + 1), b)) || (same(corner(j, k), b) && same(corner(j, k + 1), a)))
                    return 1;
    return 0;
}

/* Returns 1 when v lies on the straight line from p to q, within float precision. */
static int straight(const double *p, const double *v, const double *q)
{
    double u[3] = { v[0] - p[0], v[1] - p[1], v[2] - p[2] }, w[3] = { q[0] - v[0], q[1] - v[1], q[2] - v[2] };
    double n[3] = { u[1] * w[2] - u[2] * w[1], u[2] * w[0] - u[0] * w[2], u[0] * w[1] - u[1] * w[0] };
    double uu = u[0] * u[0] + u[1] * u[1] + u[2] * u[2], ww = w[0] * w[0] + w[1] * w[1] + w[2] * w[2];
    return u[0] * w[0] + u[1] * w[1] + u[2] * w[2] > 0 && n[0] * n[0] + n[1] * n[1] + n[2] * n[2] <= 1e-12 * uu * ww;
}

void ExtractShellBorders(int EnblFilter)
{
    forget_borders();
    const double **edges = malloc(sizeof(double *) * (6 * triangle_count + 1)); /* from, to; from NULL once used */
    int edge_count = 0, n = 0;
    for (int i = 0; i < triangle_count; i++)
        if (triangles[i].attribute == SELECTED_TRI)
            for (int k = 0; k < 3; k++)
                if (!painted_edge(i, corner(i, k), corner(i, k + 1))) {
                    edges[2 * edge_count] = corner(i, k);
                    edges[2 * edge_count++ + 1] = corner(i, k + 1);
                }
    border_vtx = malloc(sizeof(double) * 3 * (2 * edge_count + 1));
    border_kept = malloc(2 * edge_count + 1);
    border_first = malloc(sizeof(int) * (edge_count + 1));
    border_first[0] = 0;
    for (int e = 0; e < edge_count; e++) {
        if (!edges[2 * e])
            continue;
        const double *start = edges[2 * e], *at = edges[2 * e + 1];
        edges[2 * e] = NULL;
        memcpy(&border_vtx[3 * n++], start, sizeof(double) * 3);
        while (!same(at, start)) {
            memcpy(&border_vtx[3 * n++], at, sizeof(double) * 3);
            int f = 0;
            while (f < edge_count && !(edges[2 * f] && (same(edges[2 * f], at) || same(edges[2 * f + 1], at))))
                f++;
            if (f == edge_count)
                break;
            at = same(edges[2 * f], at) ? edges[2 * f + 1] : edges[2 * f];
            edges[2 * f] = NULL;
        }
        border_first[++border_count] = n;
    }
    free(edges);
    for (int b = 0; b < border_count; b++) {
        int first = border_first[b], m = border_first[b + 1] - first;
        for (int i = 0; i < m; i++)
            border_kept[first + i] = !EnblFilter || !straight(&border_vtx[3 * (first + (i + m - 1) % m)],
                                                               &border_vtx[3 * (first + i)], &border_vtx[3 * (first + (i + 1) % m)]);
    }
}

int GetNoOfBorders(void) { return border_count; }

int GetNoOfConcaveVertices(unsigned BorderIdx)
{
    return BorderIdx < (unsigned)border_count ? border_first[BorderIdx + 1] - border_first[BorderIdx] : 0;
}

/* Writes at most NoOfConcaveVtx vertices, 3 floats each. Returns 1 when there is no such border. */
int GetConcaveVertices(unsigned BorderIdx, float *Vertices, unsigned NoOfConcaveVtx)
{
    if (BorderIdx >= (unsigned)border_count)
        return 1;
    for (int i = border_first[BorderIdx], k = 0; i < border_first[BorderIdx + 1] && k < (int)NoOfConcaveVtx * 3; i++)
        for (int j = 0; j < 3; j++)
            Vertices[k++] = (float)border_vtx[3 * i + j];
    return 0;
}

int GetNoOfFilteredVertices(unsigned BorderIdx)
{
    int count = 0;
    if (BorderIdx < (unsigned)border_count)
        for (int i = border_first[BorderIdx]; i < border_first[BorderIdx + 1]; i++)
            count += border_kept[i];
    return count;
}

/* Writes at most NoOfFilteredVtx vertices, 3 floats each. Returns 1 when there is no such border. */
int GetFilteredVertices(unsigned BorderIdx, float *Vertices, unsigned NoOfFilteredVtx)
{
    if (BorderIdx >= (unsigned)border_count)
        return 1;
    for (int i = border_first[BorderIdx], k = 0; i < border_first[BorderIdx + 1] && k < (int)NoOfFilteredVtx * 3; i++)
        if (border_kept[i])
            for (int j = 0; j < 3; j++)
                Vertices[k++] = (float)border_vtx[3 * i + j];
    return 0;
}

int FindTriIntersctns(void)
{
    intersections_found = 1;
    return 0;
}

/* Two points per edge of the border's loop. */
int GetNoOfTriIntersctns(unsigned BorderIdx)
{
    return intersections_found ? 2 * GetNoOfConcaveVertices(BorderIdx) : 0;
}

/* Writes each edge of the border's loop as its two points, 3 doubles each. Returns 1 when there is
   no such border or FindTriIntersctns has not run. */
int GetTriIntersctns(unsigned BorderIdx, double *TriIntersctns)
{
    if (!intersections_found || BorderIdx >= (unsigned)border_count)
        return 1;
    int first = border_first[BorderIdx], m = border_first[BorderIdx + 1] - first;
    for (int i = 0; i < m; i++) {
        memcpy(&TriIntersctns[6 * i], &border_vtx[3 * (first + i)], sizeof(double) * 3);
        memcpy(&TriIntersctns[6 * i + 3], &border_vtx[3 * (first + (i + 1) % m)], sizeof(double) * 3);
    }
    return 0;
}

int CutMesh(void) { return 0; }
void ClearShellAfterCuttingMesh(void) { forget_borders(); }
void ClearAfterExtractingBorders(void) { forget_borders(); }

/* Returns 1 when no triangle is painted. */
int VerifyShellSelection(void)
{
    for (int i = 0; i < triangle_count; i++)
        if (triangles[i].attribute == SELECTED_TRI)
            return 0;
    return 1;
}

/* The painted triangles become the current shell. */
void Update_CTL_Shell(void)
{
    for (int i = 0; i < triangle_count; i++)
        if (triangles[i].attribute == SELECTED_TRI)
            triangles[i].attribute = shell_no;
}

/* Keeps the current shell's triangles for Save_Shells, in place of any kept before under its
   number. */
int TessellateHoles(int EnblFilter)
{
    (void)EnblFilter;
    int kept = 0;
    for (int i = 0; i < shell_count; i++)
        if (shells[i].attribute != shell_no)
            shells[kept++] = shells[i];
    shell_count = kept;
    for (int i = 0; i < triangle_count; i++)
        if (triangles[i].attribute == shell_no) {
            shells = realloc(shells, sizeof(triangle) * (shell_count + 1));
            shells[shell_count++] = triangles[i];
        }
    return 0;
}

void Save_Shells(const char *FileName)
{
    FILE *file = fopen(FileName, "wb");
    if (!file)
        return;
    char header[80] = "shells";
    uint32_t count = shell_count;
    fwrite(header, 1, 80, file);
    fwrite(&count, 4, 1, file);
    for (int i = 0; i < shell_count; i++) {
        const double *v = shells[i].v;
        double u[3] = { v[3] - v[0], v[4] - v[1], v[5] - v[2] }, w[3] = { v[6] - v[0], v[7] - v[1], v[8] - v[2] };
        double n[3] = { u[1] * w[2] - u[2] * w[1], u[2] * w[0] - u[0] * w[2], u[0] * w[1] - u[1] * w[0] };
        double length = sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
        float facet[12];
        for (int k = 0; k < 3; k++)
            facet[k] = length > 0 ? (float)(n[k] / length) : 0;
        for (int k = 0; k < 9; k++)
            facet[3 + k] = (float)v[k];
        uint16_t attribute = 0;
        fwrite(facet, 4, 12, file);
        fwrite(&attribute, 2, 1, file);
    }
    fclose(file);
}
