/* Stand-in for the native shell separation library PaintbrushShell.dll. It is plain: it keeps the
   model's triangles (InitCTL, AddCTLTri, CompleteCTL) and which of them are painted, and makes
   no new geometry. The brush covers the hit triangle and every triangle whose centre lies within
   the brush size times the mean edge length of the model from its centre. No borders and no
   triangle intersections are computed (their counts are 0); CutMesh cuts nothing: the painted
   triangles become the shell as they are (Update_CTL_Shell gives them the shell number), and
   TessellateHoles fills no holes but keeps the shell, which Save_Shells writes, with every shell
   kept before, to the file it is given as one binary STL. */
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

void InitCTL(int NoOfTriangles, int NoOfVertices)
{
    (void)NoOfVertices;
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

/* Unpaints every painted triangle. */
void ClearTriangles(void)
{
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

void ExtractShellBorders(int EnblFilter) { (void)EnblFilter; }
int GetNoOfBorders(void) { return 0; }
int GetNoOfConcaveVertices(unsigned BorderIdx) { (void)BorderIdx; return 0; }
int GetConcaveVertices(unsigned BorderIdx, float *Vertices, unsigned NoOfConcaveVtx) { (void)BorderIdx; (void)Vertices; (void)NoOfConcaveVtx; return 0; }
int GetNoOfFilteredVertices(unsigned BorderIdx) { (void)BorderIdx; return 0; }
int GetFilteredVertices(unsigned BorderIdx, float *Vertices, unsigned NoOfFilteredVtx) { (void)BorderIdx; (void)Vertices; (void)NoOfFilteredVtx; return 0; }
int FindTriIntersctns(void) { return 0; }
int GetNoOfTriIntersctns(unsigned BorderIdx) { (void)BorderIdx; return 0; }
int GetTriIntersctns(unsigned BorderIdx, double *TriIntersctns) { (void)BorderIdx; (void)TriIntersctns; return 0; }
int CutMesh(void) { return 0; }
void ClearShellAfterCuttingMesh(void) {}
void ClearAfterExtractingBorders(void) {}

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
