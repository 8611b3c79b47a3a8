/* Stand-in for the native support generator SupportGeneration.dll. Supports are not computed:
   ctl2odf writes the support region (CTL) file with its parameters and turns it into the ODF
   file beside it, and GenerateDefaults writes, for the STL named in the ODF file, an empty
   support model "<STL without extension>_s.stl" (a binary STL with no facets). Setters and
   abort calls only record their values.
   CTL and ODF files are text, one "key value" per line: stl, style, support_angle, grid_size,
   support_pattern, units. */
#include <stdio.h>
#include <string.h>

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
    (void)beamCompensation; (void)zLayerCompensation; (void)minimumSupportHeight; (void)minZOfPart;
    (void)specialAlignLicense; (void)specialHearingAidLicense; (void)modelMatrix;
    if (argc < 5 || abort_ctl2odf)
        return 1;
    ctl2odf_progress = 0;
    if (generateCTLfile) {
        FILE *ctl = fopen(argv[1], "w");
        if (!ctl)
            return 1;
        fprintf(ctl, "stl %s\nstyle %s\nsupport_angle %d\ngrid_size %d\nsupport_pattern %d\nunits %d\n",
                argv[4], argv[3], supportAngle, gridSize, supportPattern, units);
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

/* argv: program name, ODF file, "-p", support style file. */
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
    char stl[4096] = "", support[4096], line[4200];
    FILE *odf = fopen(argv[1], "r");
    if (!odf)
        return 1;
    while (fgets(line, sizeof line, odf))
        sscanf(line, "stl %4095[^\r\n]", stl);
    fclose(odf);
    if (!stl[0])
        return 1;
    change_extension(support, sizeof support, stl, "_s.stl");
    unsigned char empty[84] = {0};
    FILE *out = fopen(support, "wb");
    if (!out)
        return 1;
    fwrite(empty, 1, sizeof empty, out);
    fclose(out);
    gen_defaults_progress = 100;
    return 0;
}
