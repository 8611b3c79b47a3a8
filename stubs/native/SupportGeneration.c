/* Stand-in for the native support generator SupportGeneration.dll. ctl2odf writes the support
   region (CTL) file, naming the work STL and the support angle, and turns it into the ODF file
   beside it. GenerateDefaults reads the STL named in the ODF file and writes the support model
   "<STL without extension>_s.stl", a binary STL: one column under each facet that faces downward
   more steeply than the support angle, that is whose normal points down by more than the angle
   below horizontal (with 45, a facet tilted less than 45 degrees from horizontal), and whose
   lowest corner lies more than 0.01 above the platform, the part's lowest Z. A column is a closed
   prism from the facet straight down to the highest part facet under the facet's centre, or to
   the platform. With no support style file (a build style whose support type is neither Lines
   nor Points) the support model has no facets; the file itself, the grid, the pattern and the
   other values are not used. Setters and abort calls only record their values.
   CTL and ODF files are text, one "key value" per line: stl, style, support_angle. */
#include "stl.h"
#include <math.h>

#define MARGIN 0.01f

static int abort_ctl2odf, abort_gen_defaults, remove_overhang_regions;
static double ctl2odf_progress, gen_defaults_progress, overhang_region_threshold_mm;

void AbortCtl2odf(int abort) { abort_ctl2odf = abort; }
void AbortGenDefaults(int abort) { abort_gen_defaults = abort; }
double GetCtl2odfProgress(void) { return ctl2odf_progress; }
void ClearCtl2odfProgress(void) { ctl2odf_progress = 0; }
double GetGenDefaultsProgress(void) { return gen_defaults_progress; }
void ClearGenDefaultsProgress(void) { gen_defaults_progress = 0; }

void SetSupportGenerationParams(int removeOverhangRegions, double overhangRegionThresholdMM)
{
    remove_overhang_regions = removeOverhangRegions;
    overhang_region_threshold_mm = overhangRegionThresholdMM;
}

/* Copies path into out with its extension replaced by extension. */
static void change_extension(char *out, size_t size, const char *path, const char *extension)
{
    snprintf(out, size, "%s", path);
    char *dot = strrchr(out, '.');
    if (dot && !strchr(dot, '/') && !strchr(dot, '\\'))
        *dot = 0;
    strncat(out, extension, size - strlen(out) - 1);
}

/* argv: program name, CTL file, "-p", support style file, work STL. */
int ctl2odf(int argc, char **argv, int supportAngle, int gridSize, float beamCompensation,
            float zLayerCompensation, int supportPattern, float minimumSupportHeight, float minZOfPart,
            int specialAlignLicense, int specialHearingAidLicense, int units, int generateCTLfile,
            float *modelMatrix)
{
    (void)gridSize; (void)beamCompensation; (void)zLayerCompensation; (void)supportPattern;
    (void)minimumSupportHeight; (void)minZOfPart; (void)specialAlignLicense;
    (void)specialHearingAidLicense; (void)units; (void)modelMatrix;
    if (argc < 5 || abort_ctl2odf)
        return 1;
    ctl2odf_progress = 0;
    if (generateCTLfile) {
        FILE *ctl = fopen(argv[1], "w");
        if (!ctl)
            return 1;
        fprintf(ctl, "stl %s\nstyle %s\nsupport_angle %d\n", argv[4], argv[3], supportAngle);
        fclose(ctl);
    }
    char odf_path[4096], line[4200];
    change_extension(odf_path, sizeof odf_path, argv[1], ".odf");
    FILE *ctl = fopen(argv[1], "r");
    FILE *odf = ctl ? fopen(odf_path, "w") : NULL;
    if (!odf) {
        if (ctl)
            fclose(ctl);
        return 1;
    }
    while (fgets(line, sizeof line, ctl))
        fputs(line, odf);
    fclose(ctl);
    fclose(odf);
    ctl2odf_progress = 100;
    return 0;
}

/* Sets n to the unit normal of facet a, b, c (zero when it has no area); returns 0 then. */
static int unit_normal(const float *a, const float *b, const float *c, float *n)
{
    n[0] = (b[1] - a[1]) * (c[2] - a[2]) - (b[2] - a[2]) * (c[1] - a[1]);
    n[1] = (b[2] - a[2]) * (c[0] - a[0]) - (b[0] - a[0]) * (c[2] - a[2]);
    n[2] = (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
    float length = sqrtf(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
    for (int k = 0; k < 3; k++)
        n[k] = length > 0 ? n[k] / length : 0;
    return length > 0;
}

/* Writes facet a, b, c of a binary STL with its normal. */
static void write_facet(FILE *out, const float *a, const float *b, const float *c)
{
    float facet[12];
    unit_normal(a, b, c, facet);
    for (int k = 0; k < 3; k++) {
        facet[3 + k] = a[k];
        facet[6 + k] = b[k];
        facet[9 + k] = c[k];
    }
    unsigned char attribute[2] = { 0 };
    fwrite(facet, sizeof facet, 1, out);
    fwrite(attribute, sizeof attribute, 1, out);
}

/* The highest Z below top of a part facet over (x, y), or floor when there is none higher. */
static float surface_below(const float *v, long facets, float x, float y, float top, float floor)
{
    for (long f = 0; f < facets; f++) {
        const float *a = v + 9 * f, *b = a + 3, *c = a + 6;
        float d = (b[0] - a[0]) * (c[1] - a[1]) - (c[0] - a[0]) * (b[1] - a[1]);
        if (d == 0)
            continue;
        float s = ((x - a[0]) * (c[1] - a[1]) - (c[0] - a[0]) * (y - a[1])) / d;
        float t = ((b[0] - a[0]) * (y - a[1]) - (x - a[0]) * (b[1] - a[1])) / d;
        float z = a[2] + s * (b[2] - a[2]) + t * (c[2] - a[2]);
        if (s >= 0 && t >= 0 && s + t <= 1 && z < top && z > floor)
            floor = z;
    }
    return floor;
}

/* Writes the 8 facets of the column under facet p (a downward facet) down to bottom. */
static void write_column(FILE *out, const float *p, float bottom)
{
    float low[9];
    for (int k = 0; k < 9; k++)
        low[k] = (k % 3 == 2) ? bottom : p[k];
    write_facet(out, p, p + 6, p + 3);
    write_facet(out, low, low + 3, low + 6);
    for (int i = 0; i < 3; i++) {
        int j = (i + 1) % 3;
        write_facet(out, low + 3 * i, p + 3 * j, low + 3 * j);
        write_facet(out, low + 3 * i, p + 3 * i, p + 3 * j);
    }
}

/* argv: program name, ODF file, "-p", support style file (not read). */
int GenerateDefaults(int argc, char **argv, int supportPattern, int machineType, int resinType,
                     float maxX, float maxY, float maxZ, float minimumSupportHeight, float minZOfPart,
                     float layerThickness, int specialAlignLicense, int specialHearingAidLicense,
                     int specialOptoformLicense)
{
    (void)supportPattern; (void)machineType; (void)resinType; (void)maxX; (void)maxY; (void)maxZ;
    (void)minimumSupportHeight; (void)minZOfPart; (void)layerThickness; (void)specialAlignLicense;
    (void)specialHearingAidLicense; (void)specialOptoformLicense;
    if (argc < 2 || abort_gen_defaults)
        return 1;
    gen_defaults_progress = 0;
    char stl[4096] = "", style[4096] = "", support[4096], line[4200];
    int angle = 90;
    FILE *odf = fopen(argv[1], "r");
    if (!odf)
        return 1;
    while (fgets(line, sizeof line, odf)) {
        sscanf(line, "stl %4095[^\r\n]", stl);
        sscanf(line, "style %4095[^\r\n]", style);
        sscanf(line, "support_angle %d", &angle);
    }
    fclose(odf);
    float *v = NULL;
    long facets = stl[0] ? read_stl(stl, &v) : -1;
    if (facets < 0)
        return 1;
    change_extension(support, sizeof support, stl, "_s.stl");
    FILE *out = fopen(support, "wb");
    if (!out) {
        free(v);
        return 1;
    }
    float platform = 1e30f;
    for (long i = 0; i < facets * 3; i++)
        platform = fminf(platform, v[3 * i + 2]);
    unsigned char header[84] = { 0 };
    fwrite(header, 1, sizeof header, out);
    uint32_t count = 0;
    for (long f = 0; f < facets; f++) {
        const float *p = v + 9 * f;
        float n[3], low = fminf(p[2], fminf(p[5], p[8]));
        if (!style[0] || !unit_normal(p, p + 3, p + 6, n) || -n[2] <= sin(angle * M_PI / 180)
            || low <= platform + MARGIN)
            continue;
        write_column(out, p, surface_below(v, facets, (p[0] + p[3] + p[6]) / 3,
                                           (p[1] + p[4] + p[7]) / 3, low - MARGIN, platform));
        count += 8;
    }
    fseek(out, 80, SEEK_SET);
    fwrite(&count, sizeof count, 1, out);
    free(v);
    gen_defaults_progress = 100;
    return fclose(out) != 0;
}
