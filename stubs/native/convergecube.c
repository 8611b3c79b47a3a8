/* Stand-in for the native build writer convergecube.dll. AddSliceModel registers the sli files
   that the slicer stand-in (zslicent.c) writes; CreateCubeFile and CreateCubeFile3 write them as
   one G-code build file: only the contours, no raft, fill or hatch. CreateCubeFile takes the
   extruder temperature and speeds from the SET_* values (extruder 1), CreateCubeFile3 from the
   CBuildConfig it is given (part and support extruder, temperature, speed and extruder RPM).
   When a key has been given to Blowfish, the whole file is enciphered with it (standard Blowfish
   through OpenSSL, ECB over 8-byte blocks, zero-padded); with no key it is written plain.
   BlowfishDecipher deciphers a buffer in place with that key. SaveEncryptFile leaves its buffer
   as it is. The other setters and the abort call only record their values.

   The build file (CRLF lines, '.' decimals, lengths in the model's units, feeds per minute):
       ^Firmware:<SetFirmwareVersion>
       ^DRM:<key>                          one per AddDRM
       ^Layers:<number of layers>
   then for each layer, lowest first, the support (component 2) and then the part (component 3):
       #Start component: <2|3>
       M<n>04 S<temperature>               when extruder n is not the one heated last
       M108 S<extruder RPM>
       G1 X<x> Y<y> Z<z> F4200.0           travel to each contour's start, extruder off
       M<n>01                              extruder n on
       G1 X<x> Y<y> Z<z> F<feed>           along the contour
       M103                                extruder off
       #End component: <2|3>
   and at the layer's end "^LayerTime:<seconds>"; X, Y and Z with three decimals, Z the layer's.
   Footer: "M<n>04 S0 P1" for each extruder used, then "M542". */
#define OPENSSL_SUPPRESS_DEPRECATED
#include "stl.h"
#include <math.h>
#include <openssl/blowfish.h>
#include <stdbool.h>

/* The build configuration of CreateCubeFile3, field for field the C# struct CBuildConfig. */
typedef struct
{
    int Extruder1_MaterialCode;
    int Extruder2_MaterialCode;
    int Extruder3_MaterialCode;
    int Raft_ExtruderNumber;
    int Support_ExtruderNumber;
    int Part_ExtruderNumber;
    int Raft_StandbyTemperature;
    int Support_StandbyTemperature;
    int Part_StandbyTemperature;
    bool Support_FanOn;
    bool Part_FanOn;
    float Raft_Prime_Revs;
    float Raft_Prime_RPM;
    float Raft_Reverse_Revs;
    float Raft_Reverse_RPM;
    float Raft_PurgePrime_Revs;
    float Raft_PurgeReverse_Revs;
    float Raft_PurgePrimeHoldoff_Revs;
    float Raft_PurgeReverseHoldoff_Revs;
    float Raft_NewLayer_Speed;
    float Raft_Speed;
    float Raft_Part_Speed;
    float Raft_NewLayer_ExtruderRPM;
    float Raft_ExtruderRPM;
    float Raft_Part_ExtruderRPM;
    int Raft_Temperature;
    float Support_Prime_Revs;
    float Support_Prime_RPM;
    float Support_Reverse_Revs;
    float Support_Reverse_RPM;
    float Support_PurgePrime_Revs;
    float Support_PurgeReverse_Revs;
    float Support_PurgePrimeHoldoff_Revs;
    float Support_PurgeReverseHoldoff_Revs;
    float Support_FirstLayer_Speed;
    int Support_FirstLayer_Temperature;
    int Support_DryTime;
    float Support_NewLayer_Speed;
    float Support_Speed;
    float Support_ExtruderRPM;
    int Support_Temperature;
    float Support_Angle;
    float Part_Prime_Revs;
    float Part_Prime_RPM;
    float Part_Reverse_Revs;
    float Part_Reverse_RPM;
    float Part_PurgePrime_Revs;
    float Part_PurgeReverse_Revs;
    float Part_PurgePrimeHoldoff_Revs;
    float Part_PurgeReverseHoldoff_Revs;
    float Part_FirstLayer_Border_Speed;
    float Part_FirstLayer_Fill_Speed;
    float Part_Border_Speed;
    float Part_Hatch_Speed;
    float Part_Fill_Speed;
    float Part_FirstLayer_Border_ExtruderRPM;
    float Part_Border_ExtruderRPM;
    float Part_Hatch_ExtruderRPM;
    float Part_FirstLayer_Fill_ExtruderRPM;
    float Part_Fill_ExtruderRPM;
    int Part_FirstLayer_Temperature;
    int Part_Temperature;
    int Part_FanOnLayer;
    int Part_FanOnPercent;
    float FillSpacing;
    float HatchSpacing;
    float MinFillVector;
    float MultipleBoundersOffset;
    float LineWidthCompensation;
    bool NewComp;
    int MultipleBoundaries;
    bool RandomizePolylists;
    float JumpSpeed;
    float BoundaryEndPointRetraction;
    float HatchRetraction;
    float FillRetraction;
    bool NewRetraction;
    int QuickLayerMaxTime;
    int QuickLayerTemperature;
    int QuickLayerSupportTemperature;
    int QuickLayerDwellTime;
} CBuildConfig;

typedef struct { int extruder, temperature; float feed, rpm; } component_settings;
typedef struct { long z_key, order, first; int component, points; } contour;

static float jump_speed, raft_part_speed, raft_platform_speed, raft_speed, fill_speed, hatch_speed,
    support_speed, border_speed, short_speed, no_raft_first_layer_border_speed,
    no_raft_first_layer_fill_speed, raft_part_rpm, raft_platform_rpm, raft_rpm, fill_rpm, hatch_rpm,
    support_rpm, border_rpm, short_rpm, platform_offset_x, platform_offset_y;
static int extruder1_temperature, extruder2_temperature, initial_dwell_time, min_layer_time,
    quick_layer_max_time, quick_layer_temperature, quick_layer_dwell_time, converge_abort;
static char firmware_version[256];
static char **drm_keys;
static int drm_key_count;

/* AddSliceModel's files, with the fill values they were added with. */
typedef struct {
    char *path;
    float fill_spacing, fill_down_spacing, fill_down_angle, hatch_spacing, min_fill_vector,
        fill_retraction, hatch_retraction, raft_base_spacing, raft_platform_spacing,
        raft_interface_spacing;
    int new_retraction;
} slice_model;
static slice_model *slice_models;
static int slice_model_count;

static BF_KEY blowfish_key;
static int have_key;

#define SETTER(name, type, variable) void name(type value) { variable = value; }
SETTER(SET_CUBE_INITIAL_DWELL_TIME, int, initial_dwell_time)
SETTER(SET_CUBE_JUMP_SPEED, float, jump_speed)
SETTER(SET_CUBE_DRAW_RAFT_PART_SPEED, float, raft_part_speed)
SETTER(SET_CUBE_DRAW_RAFT_PLATFORM_SPEED, float, raft_platform_speed)
SETTER(SET__CUBE_DRAW_RAFT_SPEED, float, raft_speed)
SETTER(SET_CUBE_DRAW_FILL_SPEED, float, fill_speed)
SETTER(SET_CUBE_DRAW_HATCH_SPEED, float, hatch_speed)
SETTER(SET_CUBE_DRAW_SUPPORT_SPEED, float, support_speed)
SETTER(SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED, float, no_raft_first_layer_border_speed)
SETTER(SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED, float, no_raft_first_layer_fill_speed)
SETTER(SET_CUBE_DRAW_BORDER_SPEED, float, border_speed)
SETTER(SET_CUBE_DRAW_SHORT_SPEED, float, short_speed)
SETTER(SET_CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED, float, raft_part_rpm)
SETTER(SET_CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED, float, raft_platform_rpm)
SETTER(SET__CUBE_DRAW_RAFT_EXTRUDER_SPEED, float, raft_rpm)
SETTER(SET_CUBE_DRAW_FILL_EXTRUDER_SPEED, float, fill_rpm)
SETTER(SET_CUBE_DRAW_HATCH_EXTRUDER_SPEED, float, hatch_rpm)
SETTER(SET_CUBE_DRAW_SUPPORT_EXTRUDER_SPEED, float, support_rpm)
SETTER(SET_CUBE_DRAW_BORDER_EXTRUDER_SPEED, float, border_rpm)
SETTER(SET_CUBE_DRAW_SHORT_EXTRUDER_SPEED, float, short_rpm)
SETTER(SET_CUBE_EXTRUDER_1_BUILD_TEMP, int, extruder1_temperature)
SETTER(SET_CUBE_EXTRUDER_2_BUILD_TEMP, int, extruder2_temperature)
SETTER(ConvergeAbort, int, converge_abort)

void SET_CUBE_MIN_LAYER_TIME(int minLayerTime, int quickLayerMaxTime, int quickLayerTemperature, int quickLayerDwellTime)
{
    min_layer_time = minLayerTime;
    quick_layer_max_time = quickLayerMaxTime;
    quick_layer_temperature = quickLayerTemperature;
    quick_layer_dwell_time = quickLayerDwellTime;
}

void SetPlatformCenterOffsets(float x, float y)
{
    platform_offset_x = x;
    platform_offset_y = y;
}

void SetFirmwareVersion(const char *version)
{
    snprintf(firmware_version, sizeof firmware_version, "%s", version ? version : "");
}

void AddDRM(const char *key)
{
    drm_keys = realloc(drm_keys, sizeof(char *) * (drm_key_count + 1));
    drm_keys[drm_key_count++] = strdup(key ? key : "");
}

/* Registers a slice file; 1 when it cannot be opened or is no slice file. */
int AddSliceModel(const char *path, float fillSpacing, float fillDownSpacing, float fillDownAngle,
                  float hatchSpacing, float minFillVector, float fillRetraction, float hatchRetraction,
                  int newRetraction, float raftBaseSpacing, float raftPlatformSpacing, float raftInterfaceSpacing)
{
    char line[64] = "";
    FILE *sli = fopen(path, "r");
    if (!sli)
        return 1;
    int ok = fgets(line, sizeof line, sli) && strncmp(line, "sli 1", 5) == 0;
    fclose(sli);
    if (!ok)
        return 1;
    slice_models = realloc(slice_models, sizeof(slice_model) * (slice_model_count + 1));
    slice_model m = { strdup(path), fillSpacing, fillDownSpacing, fillDownAngle, hatchSpacing,
                      minFillVector, fillRetraction, hatchRetraction, raftBaseSpacing,
                      raftPlatformSpacing, raftInterfaceSpacing, newRetraction };
    slice_models[slice_model_count++] = m;
    return 0;
}

int SaveEncryptFile(const char *fileName, unsigned char *buffer, int length, const char *password)
{
    (void)fileName; (void)buffer; (void)length; (void)password;
    return 0;
}

/* Sets the key of the build files; an empty key means none. */
void Blowfish(const char *key)
{
    have_key = key && *key;
    if (have_key)
        BF_set_key(&blowfish_key, (int)strlen(key), (const unsigned char *)key);
}

void BlowfishDecipher(unsigned char *data, int length)
{
    for (int i = 0; have_key && i + 8 <= length; i += 8)
        BF_ecb_encrypt(data + i, data + i, &blowfish_key, BF_DECRYPT);
}

static contour *contours;
static long contour_count;
static float *points;
static long point_count;

/* Appends the contours of a slice file; 1 when it cannot be read. */
static int load_slice_file(const char *path)
{
    char line[256], type[64] = "STL";
    FILE *sli = fopen(path, "r");
    if (!sli)
        return 1;
    int layer = 0, contours_left = 0, points_left = 0, failed = 0;
    double z = 0;
    while (!failed && fgets(line, sizeof line, sli)) {
        int count;
        float x, y;
        if (points_left > 0) {
            failed = sscanf(line, "%f %f", &x, &y) != 2;
            points = realloc(points, sizeof(float) * 2 * (point_count + 1));
            points[2 * point_count] = x;
            points[2 * point_count++ + 1] = y;
            points_left--;
        } else if (sscanf(line, "layer %d %lf %d", &layer, &z, &count) == 3) {
            contours_left = count;
        } else if (contours_left > 0 && sscanf(line, "contour %d", &count) == 1) {
            contours = realloc(contours, sizeof(contour) * (contour_count + 1));
            contour c = { lround(z * 1000), contour_count, point_count,
                          strcmp(type, "STL_SUPPORTS") == 0 ? 2 : 3, count };
            contours[contour_count++] = c;
            points_left = count;
            contours_left--;
        } else {
            sscanf(line, "type %63s", type);
        }
    }
    fclose(sli);
    return failed || points_left > 0;
}

static int compare_contours(const void *p, const void *q)
{
    const contour *a = p, *b = q;
    if (a->z_key != b->z_key) return a->z_key < b->z_key ? -1 : 1;
    if (a->component != b->component) return a->component < b->component ? -1 : 1;
    return a->order < b->order ? -1 : (a->order > b->order);
}

/* Writes the G-code of the registered slice files into out; 2 when aborted. */
static int write_gcode(FILE *out, const component_settings *support, const component_settings *part)
{
    qsort(contours, contour_count, sizeof(contour), compare_contours);
    long layers = 0;
    for (long i = 0; i < contour_count; i++)
        layers += (i == 0 || contours[i].z_key != contours[i - 1].z_key);
    fprintf(out, "^Firmware:%s\r\n", firmware_version);
    for (int i = 0; i < drm_key_count; i++)
        fprintf(out, "^DRM:%s\r\n", drm_keys[i]);
    fprintf(out, "^Layers:%ld\r\n", layers);

    int heated = 0, used[4] = { 0 };
    float at_x = 0, at_y = 0;
    for (long i = 0; i < contour_count;) {
        if (converge_abort)
            return 2;
        long z_key = contours[i].z_key;
        double z = z_key / 1000.0, seconds = 0;
        while (i < contour_count && contours[i].z_key == z_key) {
            int component = contours[i].component;
            const component_settings *s = (component == 2) ? support : part;
            int extruder = (s->extruder >= 1 && s->extruder <= 3) ? s->extruder : 1;
            fprintf(out, "#Start component: %d\r\n", component);
            if (extruder != heated)
                fprintf(out, "M%d04 S%d\r\n", extruder, s->temperature);
            heated = extruder;
            used[extruder] = 1;
            fprintf(out, "M108 S%.1f\r\n", s->rpm);
            for (; i < contour_count && contours[i].z_key == z_key && contours[i].component == component; i++) {
                const float *p = points + 2 * contours[i].first;
                for (int k = 0; k < contours[i].points; k++) {
                    float feed = (k == 0) ? 4200.0f : s->feed;
                    if (feed > 0)
                        seconds += hypot(p[2 * k] - at_x, p[2 * k + 1] - at_y) / feed * 60.0;
                    at_x = p[2 * k];
                    at_y = p[2 * k + 1];
                    fprintf(out, "G1 X%.3f Y%.3f Z%.3f F%.1f\r\n", at_x, at_y, z, feed);
                    if (k == 0)
                        fprintf(out, "M%d01\r\n", extruder);
                }
                fprintf(out, "M103\r\n");
            }
            fprintf(out, "#End component: %d\r\n", component);
        }
        fprintf(out, "^LayerTime:%.1f\r\n", seconds);
    }
    for (int e = 1; e <= 3; e++)
        if (used[e])
            fprintf(out, "M%d04 S0 P1\r\n", e);
    fprintf(out, "M542\r\n");
    return 0;
}

/* Writes the build file and forgets the slice files and keys; 0 on success. */
static int write_build_file(const char *path, const component_settings *support, const component_settings *part)
{
    locale_t old = use_c_numbers();
    int status = 0;
    for (int i = 0; i < slice_model_count && status == 0; i++)
        status = load_slice_file(slice_models[i].path);
    char *buffer = NULL;
    size_t size = 0;
    FILE *out = open_memstream(&buffer, &size);
    if (status == 0)
        status = write_gcode(out, support, part);
    fclose(out);
    uselocale(old);

    if (status == 0) {
        size_t padded = have_key ? (size + 7) / 8 * 8 : size;
        buffer = realloc(buffer, padded + 1);
        memset(buffer + size, 0, padded - size);
        for (size_t i = 0; have_key && i < padded; i += 8)
            BF_ecb_encrypt((unsigned char *)buffer + i, (unsigned char *)buffer + i, &blowfish_key, BF_ENCRYPT);
        FILE *file = fopen(path, "wb");
        status = !file || fwrite(buffer, 1, padded, file) != padded;
        if (file && fclose(file) != 0)
            status = 1;
    }
    free(buffer);
    for (int i = 0; i < slice_model_count; i++)
        free(slice_models[i].path);
    for (int i = 0; i < drm_key_count; i++)
        free(drm_keys[i]);
    slice_model_count = drm_key_count = 0;
    contour_count = point_count = 0;
    return status;
}

int CreateCubeFile(const char *path, float platformX, float platformY, int units, int licenseKey)
{
    (void)platformX; (void)platformY; (void)units; (void)licenseKey;
    component_settings support = { 1, extruder1_temperature, support_speed, support_rpm };
    component_settings part = { 1, extruder1_temperature, border_speed, border_rpm };
    return write_build_file(path, &support, &part);
}

int CreateCubeFile3(const char *path, float platformX, float platformY, int units, int licenseKey,
                    const CBuildConfig *config)
{
    (void)platformX; (void)platformY; (void)units; (void)licenseKey;
    component_settings support = { config->Support_ExtruderNumber, config->Support_Temperature,
                                   config->Support_Speed, config->Support_ExtruderRPM };
    component_settings part = { config->Part_ExtruderNumber, config->Part_Temperature,
                                config->Part_Border_Speed, config->Part_Border_ExtruderRPM };
    return write_build_file(path, &support, &part);
}
