/*
 * Stands in for the native layout library fastocr_layout (fastocr_layout.dll beside the
 * program on Windows), which runs the layout model and composes its regions with the page's
 * lines. Built on Linux with gcc against Debian's libcjson-dev into libfastocr_layout.so.
 *
 * - fastocr_layout_version: 1, the version the C# side expects.
 * - The detector checks its input only and finds no regions: detection is a neural network on
 *   downloaded weights, which are not here.
 * - fastocr_layout_compose does the real composition: document/1 in, composed/1 out (lines to
 *   regions by overlap, labels to element types, page header/footer repeat groups across pages,
 *   table and figure blocks).
 *
 * Every buffer handed out is NUL-terminated UTF-8 freed by fastocr_layout_free; status 0 is
 * success, anything else comes with {"error": code, "message": text}.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <cjson/cJSON.h>

typedef struct {
    char *sha256;
} detector;

static char *error_json(const char *code, const char *message)
{
    cJSON *root = cJSON_CreateObject();
    cJSON_AddStringToObject(root, "error", code);
    cJSON_AddStringToObject(root, "message", message);
    char *text = cJSON_PrintUnformatted(root);
    cJSON_Delete(root);
    return text;
}

int fastocr_layout_version(void)
{
    return 1;
}

void fastocr_layout_free(void *pointer)
{
    cJSON_free(pointer);
}

intptr_t fastocr_layout_detector_new(const char *manifest_json, const char *weights_path, char **err_json)
{
    *err_json = NULL;
    cJSON *manifest = cJSON_Parse(manifest_json);
    const cJSON *sha = cJSON_GetObjectItemCaseSensitive(manifest, "weights_sha256");
    if (!cJSON_IsString(sha)) {
        cJSON_Delete(manifest);
        *err_json = error_json("invalid_input", "manifest has no weights_sha256");
        return 0;
    }
    FILE *weights = fopen(weights_path, "rb");
    if (weights == NULL) {
        cJSON_Delete(manifest);
        *err_json = error_json("unavailable", "weights file cannot be opened");
        return 0;
    }
    fclose(weights);
    detector *made = malloc(sizeof *made);
    made->sha256 = strdup(sha->valuestring);
    cJSON_Delete(manifest);
    return (intptr_t)made;
}

int fastocr_layout_detect(intptr_t handle, const uint8_t *rgb, uint32_t width, uint32_t height, char **out_json)
{
    detector *self = (detector *)handle;
    if (self == NULL || rgb == NULL || width == 0 || height == 0) {
        *out_json = error_json("invalid_input", "no detector, pixels or size");
        return 1;
    }
    cJSON *root = cJSON_CreateObject();
    cJSON_AddStringToObject(root, "schema", "regions/1");
    cJSON_AddStringToObject(root, "model_sha256", self->sha256);
    cJSON_AddArrayToObject(root, "regions");
    *out_json = cJSON_PrintUnformatted(root);
    cJSON_Delete(root);
    return 0;
}

void fastocr_layout_detector_free(intptr_t handle)
{
    detector *self = (detector *)handle;
    if (self != NULL) {
        free(self->sha256);
        free(self);
    }
}

/* ---- composition ---- */

typedef struct {
    double x0, y0, x1, y1;
} box;

static int read_box(const cJSON *item, box *out)
{
    if (!cJSON_IsArray(item) || cJSON_GetArraySize(item) != 4)
        return 0;
    double v[4];
    for (int i = 0; i < 4; i++) {
        const cJSON *n = cJSON_GetArrayItem(item, i);
        if (!cJSON_IsNumber(n))
            return 0;
        v[i] = n->valuedouble;
    }
    if (!(v[2] > v[0] && v[3] > v[1]))
        return 0;
    *out = (box){v[0], v[1], v[2], v[3]};
    return 1;
}

static double overlap(box a, box b)
{
    double w = (a.x1 < b.x1 ? a.x1 : b.x1) - (a.x0 > b.x0 ? a.x0 : b.x0);
    double h = (a.y1 < b.y1 ? a.y1 : b.y1) - (a.y0 > b.y0 ? a.y0 : b.y0);
    return w > 0 && h > 0 ? w * h : 0;
}

/* One element of a page in the making; key orders it: (block, line) in the page's reading order. */
typedef struct {
    cJSON *json;
    cJSON *lines; /* the element's line array, or NULL */
    double key_block, key_line;
    int region;   /* region index, or -1 */
    int block;    /* paragraph block of a run of loose lines, or -1 */
} element;

typedef struct {
    element *items;
    int count;
} elements;

static element *add(elements *list, cJSON *json, cJSON *lines, double key_block, double key_line, int region, int block)
{
    list->items = realloc(list->items, sizeof(element) * (list->count + 1));
    element *e = &list->items[list->count++];
    *e = (element){json, lines, key_block, key_line, region, block};
    return e;
}

static int by_key(const void *left, const void *right)
{
    const element *a = left, *b = right;
    if (a->key_block != b->key_block)
        return a->key_block < b->key_block ? -1 : 1;
    if (a->key_line != b->key_line)
        return a->key_line < b->key_line ? -1 : 1;
    return a->region - b->region;
}

/* Headers and footers that read the same apart from digits and spaces share a repeat group. */
typedef struct {
    char **texts;
    int count;
} groups;

static int group_of(groups *known, const char *text)
{
    for (int i = 0; i < known->count; i++)
        if (strcmp(known->texts[i], text) == 0)
            return i;
    known->texts = realloc(known->texts, sizeof(char *) * (known->count + 1));
    known->texts[known->count] = strdup(text);
    return known->count++;
}

static cJSON *typed(const char *type)
{
    cJSON *json = cJSON_CreateObject();
    cJSON_AddStringToObject(json, "type", type);
    return json;
}

static const char *type_of(const char *label, int *level)
{
    *level = 0;
    if (strcmp(label, "title") == 0)
        return *level = 1, "heading";
    if (strcmp(label, "section_header") == 0)
        return *level = 2, "heading";
    if (strcmp(label, "caption") == 0 || strcmp(label, "footnote") == 0 || strcmp(label, "picture") == 0
        || strcmp(label, "formula") == 0 || strcmp(label, "page_header") == 0 || strcmp(label, "page_footer") == 0)
        return label;
    return "paragraph";
}

static int number(const cJSON *object, const char *key, int otherwise)
{
    const cJSON *item = cJSON_GetObjectItemCaseSensitive(object, key);
    return cJSON_IsNumber(item) ? item->valueint : otherwise;
}

/* Composes one page/1 with its regions/1 (or null) into elements/1. */
static cJSON *compose_page(const cJSON *page, const cJSON *regions_doc, groups *known)
{
    int page_number = number(page, "page", 0);
    const cJSON *lines = cJSON_GetObjectItemCaseSensitive(page, "lines");
    const cJSON *blocks = cJSON_GetObjectItemCaseSensitive(page, "blocks");
    const cJSON *regions = cJSON_GetObjectItemCaseSensitive(regions_doc, "regions");
    int line_count = cJSON_GetArraySize(lines), region_count = cJSON_IsArray(regions) ? cJSON_GetArraySize(regions) : 0;

    /* The paragraph block and position of every line, from the page's blocks. */
    int *line_block = calloc(line_count + 1, sizeof(int));
    for (int i = 0; i < line_count; i++)
        line_block[i] = -1;
    const cJSON *block;
    cJSON_ArrayForEach(block, blocks)
    {
        const cJSON *ids = cJSON_GetObjectItemCaseSensitive(block, "lines"), *id;
        cJSON_ArrayForEach(id, ids)
        {
            if (cJSON_IsNumber(id) && id->valueint >= 0 && id->valueint < line_count)
                line_block[id->valueint] = number(block, "id", 0);
        }
    }

    /* Each line goes to the region covering most of it, when that is at least half the line. */
    box *region_boxes = calloc(region_count + 1, sizeof(box));
    int *region_ok = calloc(region_count + 1, sizeof(int));
    for (int r = 0; r < region_count; r++) {
        const cJSON *region = cJSON_GetArrayItem(regions, r);
        region_ok[r] = read_box(cJSON_GetObjectItemCaseSensitive(region, "box"), &region_boxes[r])
                       && cJSON_IsString(cJSON_GetObjectItemCaseSensitive(region, "label"))
                       && cJSON_IsNumber(cJSON_GetObjectItemCaseSensitive(region, "id"));
    }

    elements list = {0};
    int *region_element = malloc(sizeof(int) * (region_count + 1));
    for (int r = 0; r < region_count; r++)
        region_element[r] = -1;
    int run = -1; /* the open run of loose lines */
    for (int i = 0; i < line_count; i++) {
        const cJSON *line = cJSON_GetArrayItem(lines, i);
        box line_box;
        int best = -1;
        if (read_box(cJSON_GetObjectItemCaseSensitive(line, "box"), &line_box)) {
            double area = (line_box.x1 - line_box.x0) * (line_box.y1 - line_box.y0), most = area / 2;
            for (int r = 0; r < region_count; r++) {
                double shared = region_ok[r] ? overlap(line_box, region_boxes[r]) : 0;
                if (shared >= most && shared > 0) {
                    most = shared;
                    best = r;
                }
            }
        }
        if (best < 0) {
            if (run < 0 || list.items[run].block != line_block[i]) {
                cJSON *json = typed("paragraph");
                add(&list, json, cJSON_AddArrayToObject(json, "lines"), line_block[i], i, -1, line_block[i]);
                run = list.count - 1;
            }
            cJSON_AddItemToArray(list.items[run].lines, cJSON_CreateNumber(i));
            continue;
        }
        run = -1;
        if (region_element[best] < 0) {
            const cJSON *region = cJSON_GetArrayItem(regions, best);
            int level;
            const char *type = type_of(cJSON_GetObjectItemCaseSensitive(region, "label")->valuestring, &level);
            cJSON *json = typed(type);
            if (level > 0)
                cJSON_AddNumberToObject(json, "level", level);
            const char *key = strcmp(type, "formula") == 0 ? "replaces_lines" : "lines";
            add(&list, json, cJSON_AddArrayToObject(json, key), line_block[i], i, best, -1);
            region_element[best] = list.count - 1;
        }
        cJSON_AddItemToArray(list.items[region_element[best]].lines, cJSON_CreateNumber(i));
    }

    /* Pictures and formulas stand even without lines; they take the place of the first line below
       their top edge. */
    for (int r = 0; r < region_count; r++) {
        if (!region_ok[r] || region_element[r] >= 0)
            continue;
        int level;
        const char *type = type_of(cJSON_GetObjectItemCaseSensitive(cJSON_GetArrayItem(regions, r), "label")->valuestring, &level);
        if (strcmp(type, "picture") != 0 && strcmp(type, "formula") != 0)
            continue;
        double key_block = 1e18, key_line = -0.5;
        for (int i = 0; i < line_count; i++) {
            box line_box;
            if (read_box(cJSON_GetObjectItemCaseSensitive(cJSON_GetArrayItem(lines, i), "box"), &line_box)
                && line_box.y0 >= region_boxes[r].y0) {
                key_block = line_block[i];
                key_line = i - 0.5;
                break;
            }
        }
        cJSON *json = typed(type);
        add(&list, json, cJSON_AddArrayToObject(json, strcmp(type, "formula") == 0 ? "replaces_lines" : "lines"),
            key_block, key_line, r, -1);
        region_element[r] = list.count - 1;
    }

    /* Region details: pictures and formulas name their region and asset; headers and footers
       their repeat group. */
    for (int e = 0; e < list.count; e++) {
        element *item = &list.items[e];
        if (item->region < 0)
            continue;
        const char *type = cJSON_GetObjectItemCaseSensitive(item->json, "type")->valuestring;
        if (strcmp(type, "picture") == 0 || strcmp(type, "formula") == 0) {
            int id = number(cJSON_GetArrayItem(regions, item->region), "id", 0);
            char asset[64];
            snprintf(asset, sizeof asset, "page-%05d-region-%d.png", page_number + 1, id);
            cJSON_AddNumberToObject(item->json, "region", id);
            cJSON_AddStringToObject(item->json, "asset", asset);
        } else if (strcmp(type, "page_header") == 0 || strcmp(type, "page_footer") == 0) {
            char text[4096];
            size_t used = snprintf(text, sizeof text, "%s:", type);
            const cJSON *id;
            cJSON_ArrayForEach(id, item->lines)
            {
                const cJSON *words = cJSON_GetObjectItemCaseSensitive(cJSON_GetArrayItem(lines, id->valueint), "text");
                for (const char *c = cJSON_IsString(words) ? words->valuestring : ""; *c && used + 1 < sizeof text; c++)
                    if (!isdigit((unsigned char)*c) && !isspace((unsigned char)*c))
                        text[used++] = *c;
            }
            text[used] = 0;
            cJSON_AddNumberToObject(item->json, "repeat_group", group_of(known, text));
        }
    }

    /* Table and figure blocks, each once, in their place among the blocks. */
    cJSON_ArrayForEach(block, blocks)
    {
        const cJSON *kind = cJSON_GetObjectItemCaseSensitive(block, "kind");
        if (!cJSON_IsString(kind) || (strcmp(kind->valuestring, "table") != 0 && strcmp(kind->valuestring, "figure") != 0))
            continue;
        cJSON *json = typed(kind->valuestring);
        cJSON_AddNumberToObject(json, "block", number(block, "id", 0));
        add(&list, json, NULL, number(block, "id", 0), -1, -1, -1);
    }

    qsort(list.items, list.count, sizeof(element), by_key);
    cJSON *result = cJSON_CreateObject();
    cJSON_AddStringToObject(result, "schema", "elements/1");
    cJSON_AddNumberToObject(result, "page", page_number);
    if (!cJSON_IsArray(regions))
        cJSON_AddStringToObject(result, "fallback", "no_regions");
    cJSON *out = cJSON_AddArrayToObject(result, "elements");
    for (int e = 0; e < list.count; e++)
        cJSON_AddItemToArray(out, list.items[e].json);
    free(list.items);
    free(region_element);
    free(region_ok);
    free(region_boxes);
    free(line_block);
    return result;
}

int fastocr_layout_compose(const uint8_t *document_json, size_t length, char **out_json)
{
    cJSON *document = cJSON_ParseWithLength((const char *)document_json, length);
    const cJSON *schema = cJSON_GetObjectItemCaseSensitive(document, "schema");
    const cJSON *pages = cJSON_GetObjectItemCaseSensitive(document, "pages");
    if (!cJSON_IsString(schema) || strcmp(schema->valuestring, "document/1") != 0 || !cJSON_IsArray(pages)) {
        cJSON_Delete(document);
        *out_json = error_json("invalid_input", "not a document/1");
        return 1;
    }
    groups known = {0};
    cJSON *result = cJSON_CreateObject();
    cJSON_AddStringToObject(result, "schema", "composed/1");
    cJSON *out = cJSON_AddArrayToObject(result, "pages");
    const cJSON *page;
    cJSON_ArrayForEach(page, pages)
    {
        cJSON_AddItemToArray(out, compose_page(cJSON_GetObjectItemCaseSensitive(page, "page"),
                                               cJSON_GetObjectItemCaseSensitive(page, "regions"), &known));
    }
    for (int i = 0; i < known.count; i++)
        free(known.texts[i]);
    free(known.texts);
    *out_json = cJSON_PrintUnformatted(result);
    cJSON_Delete(result);
    cJSON_Delete(document);
    return 0;
}
