/* Stand-in for the native build writer convergecube.dll. AddSliceModel registers the sli files
   that the slicer stand-in (zslicent.c) writes, with their fill and raft spacings; CreateCubeFile
   and CreateCubeFile3 write them as one G-code build file: each layer's contours, the inside of
   each part layer filled with parallel lines at the fill angle, none shorter than the minimum
   fill vector (at the fill down spacing on a model's first layer, at the fill spacing on its last,
   at the hatch spacing between them), and, when a slice file asks for a raft, three raft layers
   (base, middle, top at the raft base, platform and interface spacings, lines along X, Y and X)
   across the rectangle around the lowest layer's contours, with the parts lifted by the raft's
   height. SetPlatformCenterOffsets gives minus the centre the first model
   had in the caller's file; every X and Y is moved so that the models' centre goes there, so a
   model stays where the caller's file had it relative to the platform centre (X 0, Y 0).
   CreateCubeFile takes the extruder temperature and speeds from the SET_* values (extruder 1),
   CreateCubeFile3 from the CBuildConfig it is given (raft, part and support extruder,
   temperature, speed and extruder RPM; fill and hatch speed and RPM). No retraction, offsets or
   compensation are computed.
   When a key has been given to Blowfish, the whole file is enciphered with it (standard Blowfish
   through OpenSSL, ECB over 8-byte blocks, zero-padded); with no key it is written plain.
   BlowfishDecipher deciphers a buffer in place with that key. SaveEncryptFile leaves its buffer
   as it is. The other setters and the abort call only record their values.

   The build file (CRLF lines, '.' decimals, lengths in the model's units, feeds per minute):
       ^Firmware:<SetFirmwareVersion>
       ^DRM:<key>                          one per AddDRM
       ^Layers:<number of layers, the raft's included>
   with a raft, the raft layers in one component (component 1) and "^LayerTime:<seconds>"; then
   for each layer, lowest first, the support (component 2) and then the part (component 3):
       #Start component: <1|2|3>
       M<n>04 S<temperature>               when extruder n is not the one heated last, or at
                                           another temperature
       M108 S<extruder RPM>                again before a raft layer's lines and a part's fill
       G1 X<x> Y<y> Z<z> F4200.0           travel to each contour's or line's start, extruder off
       M<n>01                              extruder n on
       G1 X<x> Y<y> Z<z> F<feed>           along the contour or line
       M103                                extruder off
       #End component: <1|2|3>
   and at the layer's end "^LayerTime:<seconds>"; X, Y and Z with three decimals, Z the layer's.
   Footer: "M<n>04 S0 P1" for each extruder used, then "M542". */
#define OPENSSL_SUPPRESS_DEPRECATED
#include "stl.h"
#include <math.h>
#include <openssl/blowfish.h>
#include <limits.h>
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

/* What each kind of line is drawn with, in the order of the enum. */
typedef struct { int extruder, temperature; float feed, rpm; } component_settings;
enum { RAFT_BASE, RAFT_MIDDLE, RAFT_TOP, SUPPORT, PART, FILL, HATCH, SETTINGS };
typedef struct { long z_key, order, first; int component, points, model; } contour;

static float jump_speed, raft_part_speed, raft_platform_speed, raft_speed, fill_speed, hatch_speed,
    support_speed, border_speed, short_speed, no_raft_first_layer_border_speed,
    no_raft_first_layer_fill_speed, raft_part_rpm, raft_platform_rpm, raft_rpm, fill_rpm, hatch_rpm,
    support_rpm, border_rpm, short_rpm, platform_offset_x, platform_offset_y;
static int extruder1_temperature, extruder2_temperature, initial_dwell_time, min_layer_time,
    quick_layer_max_time, quick_layer_temperature, quick_layer_dwell_time, converge_abort;
static char firmware_version[256];
static char **drm_keys;
static int drm_key_count;

/* AddSliceModel's files, with the fill and raft values they were added with, and the layer
   thickness and raft flag their files give. */
typedef struct {
    char *path;
    float fill_spacing, fill_down_spacing, fill_down_angle, hatch_spacing, min_fill_vector,
        raft_base_spacing, raft_platform_spacing, raft_interface_spacing, layer_thickness;
    int raft;
    long lowest, highest; /* the z keys of its first and last part layer */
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
    (void)fillRetraction; (void)hatchRetraction; (void)newRetraction;
    slice_model m = { strdup(path), fillSpacing, fillDownSpacing, fillDownAngle, hatchSpacing,
                      minFillVector, raftBaseSpacing, raftPlatformSpacing, raftInterfaceSpacing, 0, 0, 0, 0 };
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

/* Appends the contours of slice model m's file; 1 when it cannot be read. */
static int load_slice_file(int m)
{
    char line[256], type[64] = "STL";
    slice_model *model = &slice_models[m];
    FILE *sli = fopen(model->path, "r");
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
                          strcmp(type, "STL_SUPPORTS") == 0 ? 2 : 3, count, m };
            contours[contour_count++] = c;
            points_left = count;
            contours_left--;
        } else if (sscanf(line, "layer_thickness %f", &model->layer_thickness) != 1
                   && sscanf(line, "raft %d", &model->raft) != 1) {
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

static FILE *out;
static float shift_x, shift_y, at_x, at_y;
static double lift, seconds;
static int heated, heated_temperature, used[4];

static int extruder_of(const component_settings *s)
{
    return (s->extruder >= 1 && s->extruder <= 3) ? s->extruder : 1;
}

/* Starts a component block: heats its extruder when needed and sets the extruder RPM. */
static void start_component(int component, const component_settings *s)
{
    int extruder = extruder_of(s);
    fprintf(out, "#Start component: %d\r\n", component);
    if (extruder != heated || s->temperature != heated_temperature)
        fprintf(out, "M%d04 S%d\r\n", extruder, s->temperature);
    heated = extruder;
    heated_temperature = s->temperature;
    used[extruder] = 1;
    fprintf(out, "M108 S%.1f\r\n", s->rpm);
}

/* Draws the polyline of count points (x, y pairs) at height z: a travel move to its start,
   extruder on, along it, extruder off. */
static void draw(const float *p, int count, double z, const component_settings *s)
{
    for (int k = 0; k < count; k++) {
        float feed = (k == 0) ? 4200.0f : s->feed, x = p[2 * k] + shift_x, y = p[2 * k + 1] + shift_y;
        if (feed > 0)
            seconds += hypot(x - at_x, y - at_y) / feed * 60.0;
        at_x = x;
        at_y = y;
        fprintf(out, "G1 X%.3f Y%.3f Z%.3f F%.1f\r\n", x, y, z + lift, feed);
        if (k == 0)
            fprintf(out, "M%d01\r\n", extruder_of(s));
    }
    fprintf(out, "M103\r\n");
}

static int compare_doubles(const void *p, const void *q)
{
    double a = *(const double *)p, b = *(const double *)q;
    return a < b ? -1 : (a > b);
}

/* Draws parallel lines spacing apart at angle degrees (0 along X) across the inside of the n
   contours from c, where a line crosses them an odd number of times; none shorter than shortest. */
static void fill(const contour *c, long n, float spacing, float angle, float shortest, double z,
                 const component_settings *s)
{
    if (spacing <= 0 || n <= 0)
        return;
    double cs = cos(angle * M_PI / 180), sn = sin(angle * M_PI / 180), low = 1e30, high = -1e30;
    long total = 0;
    for (long i = 0; i < n; i++)
        for (int k = 0; k < c[i].points; k++, total++) {
            const float *p = points + 2 * (c[i].first + k);
            low = fmin(low, -p[0] * sn + p[1] * cs);
            high = fmax(high, -p[0] * sn + p[1] * cs);
        }
    double *cuts = malloc(sizeof(double) * (total + 1));
    for (long line = (long)ceil(low / spacing); line * spacing <= high; line++) {
        double v = line * spacing;
        int m = 0;
        for (long i = 0; i < n; i++)
            for (int k = 0; k < c[i].points; k++) {
                const float *p = points + 2 * (c[i].first + k), *q = points + 2 * (c[i].first + (k + 1) % c[i].points);
                double vp = -p[0] * sn + p[1] * cs, vq = -q[0] * sn + q[1] * cs;
                if ((vp < v) != (vq < v)) {
                    double t = (v - vp) / (vq - vp), up = p[0] * cs + p[1] * sn, uq = q[0] * cs + q[1] * sn;
                    cuts[m++] = up + t * (uq - up);
                }
            }
        qsort(cuts, m, sizeof(double), compare_doubles);
        for (int j = 0; j + 1 < m; j += 2) {
            if (cuts[j + 1] - cuts[j] < shortest)
                continue;
            float segment[4] = { cuts[j] * cs - v * sn, cuts[j] * sn + v * cs,
                                 cuts[j + 1] * cs - v * sn, cuts[j + 1] * sn + v * cs };
            draw(segment, 2, z, s);
        }
    }
    free(cuts);
}

/* The rectangle x0, y0, x1, y1 around the points of the contours from first to end. */
static void bounds(long first, long end, float *box)
{
    box[0] = box[1] = 1e30f;
    box[2] = box[3] = -1e30f;
    for (long i = first; i < end; i++)
        for (int k = 0; k < contours[i].points; k++)
            for (int axis = 0; axis < 2; axis++) {
                float v = points[2 * (contours[i].first + k) + axis];
                box[axis] = fminf(box[axis], v);
                box[2 + axis] = fmaxf(box[2 + axis], v);
            }
}

/* Writes the three raft layers across the rectangle around the lowest layer's contours. */
static void write_raft(const component_settings *settings)
{
    long lowest = 0;
    float b[4];
    while (lowest < contour_count && contours[lowest].z_key == contours[0].z_key)
        lowest++;
    bounds(0, lowest, b);
    points = realloc(points, sizeof(float) * 2 * (point_count + 4));
    float corners[8] = { b[0], b[1], b[2], b[1], b[2], b[3], b[0], b[3] };
    memcpy(points + 2 * point_count, corners, sizeof corners);
    contour rectangle = { 0, 0, point_count, 1, 4, 0 };
    const slice_model *m = &slice_models[0];
    float spacing[3] = { m->raft_base_spacing, m->raft_platform_spacing, m->raft_interface_spacing };
    double thickness = m->layer_thickness;

    lift = 0;
    seconds = 0;
    start_component(1, &settings[RAFT_BASE]);
    for (int layer = 0; layer < 3; layer++) {
        fprintf(out, "M108 S%.1f\r\n", settings[RAFT_BASE + layer].rpm);
        fill(&rectangle, 1, spacing[layer], layer == 1 ? 90 : 0, 0, (layer + 1) * thickness, &settings[RAFT_BASE + layer]);
    }
    fprintf(out, "#End component: 1\r\n^LayerTime:%.1f\r\n", seconds);
    lift = 3 * thickness;
}

/* Writes the G-code of the registered slice files; 2 when aborted. */
static int write_gcode(const component_settings *settings)
{
    qsort(contours, contour_count, sizeof(contour), compare_contours);
    long layers = 0;
    int raft = 0;
    float box[4];
    for (int m = 0; m < slice_model_count; m++) {
        slice_models[m].lowest = LONG_MAX;
        slice_models[m].highest = LONG_MIN;
        raft |= slice_models[m].raft;
    }
    for (long i = 0; i < contour_count; i++) {
        layers += (i == 0 || contours[i].z_key != contours[i - 1].z_key);
        slice_model *m = &slice_models[contours[i].model];
        if (contours[i].component == 3) {
            m->lowest = contours[i].z_key < m->lowest ? contours[i].z_key : m->lowest;
            m->highest = contours[i].z_key > m->highest ? contours[i].z_key : m->highest;
        }
    }
    raft = raft && contour_count > 0;
    bounds(0, contour_count, box);
    shift_x = -platform_offset_x - (box[0] + box[2]) / 2;
    shift_y = -platform_offset_y - (box[1] + box[3]) / 2;
    fprintf(out, "^Firmware:%s\r\n", firmware_version);
    for (int i = 0; i < drm_key_count; i++)
        fprintf(out, "^DRM:%s\r\n", drm_keys[i]);
    fprintf(out, "^Layers:%ld\r\n", layers + (raft ? 3 : 0));

    heated = heated_temperature = 0;
    memset(used, 0, sizeof used);
    at_x = at_y = 0;
    lift = 0;
    if (raft)
        write_raft(settings);
    for (long i = 0; i < contour_count;) {
        if (converge_abort)
            return 2;
        long z_key = contours[i].z_key;
        double z = z_key / 1000.0;
        seconds = 0;
        while (i < contour_count && contours[i].z_key == z_key) {
            int component = contours[i].component;
            const component_settings *s = &settings[component == 2 ? SUPPORT : PART];
            long first = i;
            start_component(component, s);
            for (; i < contour_count && contours[i].z_key == z_key && contours[i].component == component; i++)
                draw(points + 2 * contours[i].first, contours[i].points, z, s);
            /* The part's fill, model by model. */
            for (long j = first; component == 3 && j < i;) {
                long end = j;
                const slice_model *m = &slice_models[contours[j].model];
                while (end < i && contours[end].model == contours[j].model)
                    end++;
                float spacing = m->hatch_spacing;
                const component_settings *f = &settings[HATCH];
                if (z_key == m->lowest || z_key == m->highest) {
                    spacing = (z_key == m->lowest) ? m->fill_down_spacing : m->fill_spacing;
                    f = &settings[FILL];
                }
                fprintf(out, "M108 S%.1f\r\n", f->rpm);
                fill(contours + j, end - j, spacing, m->fill_down_angle, m->min_fill_vector, z, f);
                j = end;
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
static int write_build_file(const char *path, const component_settings *settings)
{
    locale_t old = use_c_numbers();
    int status = 0;
    for (int i = 0; i < slice_model_count && status == 0; i++)
        status = load_slice_file(i);
    char *buffer = NULL;
    size_t size = 0;
    out = open_memstream(&buffer, &size);
    if (status == 0)
        status = write_gcode(settings);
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
    component_settings settings[SETTINGS] = {
        { 1, extruder1_temperature, raft_platform_speed, raft_platform_rpm },
        { 1, extruder1_temperature, raft_speed, raft_rpm },
        { 1, extruder1_temperature, raft_part_speed, raft_part_rpm },
        { 1, extruder1_temperature, support_speed, support_rpm },
        { 1, extruder1_temperature, border_speed, border_rpm },
        { 1, extruder1_temperature, fill_speed, fill_rpm },
        { 1, extruder1_temperature, hatch_speed, hatch_rpm } };
    return write_build_file(path, settings);
}

int CreateCubeFile3(const char *path, float platformX, float platformY, int units, int licenseKey,
                    const CBuildConfig *config)
{
    (void)platformX; (void)platformY; (void)units; (void)licenseKey;
    int raft = config->Raft_ExtruderNumber, part = config->Part_ExtruderNumber;
    component_settings settings[SETTINGS] = {
        { raft, config->Raft_Temperature, config->Raft_NewLayer_Speed, config->Raft_NewLayer_ExtruderRPM },
        { raft, config->Raft_Temperature, config->Raft_Speed, config->Raft_ExtruderRPM },
        { raft, config->Raft_Temperature, config->Raft_Part_Speed, config->Raft_Part_ExtruderRPM },
        { config->Support_ExtruderNumber, config->Support_Temperature, config->Support_Speed, config->Support_ExtruderRPM },
        { part, config->Part_Temperature, config->Part_Border_Speed, config->Part_Border_ExtruderRPM },
        { part, config->Part_Temperature, config->Part_Fill_Speed, config->Part_Fill_ExtruderRPM },
        { part, config->Part_Temperature, config->Part_Hatch_Speed, config->Part_Hatch_ExtruderRPM } };
    return write_build_file(path, settings);
}
