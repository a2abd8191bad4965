/*
 * Stand-in for the camera vendor's ViscaLib.dll and the IP cameras behind it (a device that can't be had here).
 * It sends nothing over the network: the cameras that it "finds" are read from cameras.txt in the working
 * directory, one camera a line: IP address, model name, LC-media flag (0 or 1), camera ID, separated by commas.
 * A VISCA command keeps its value under the command's name, and a get-setting answers the kept value.
 * The test build compiles it with gcc into the test output as ViscaLib.dll, the name that the DllImports give.
 */
#include <stdio.h>
#include <string.h>

#define MAX_CAMERAS 64
#define MAX_SETTINGS 64

typedef struct
{
    char ip_addr[64];
    char name[64];
    int is_LC_media;
} SearchCamItem;

typedef struct
{
    char result[256];
} CommandResult;

typedef struct
{
    char ip_addr[64];
    char name[64];
    int is_LC_media;
    char camera_id[256];
} Camera;

static Camera found[MAX_CAMERAS];
static int found_count = 0;

static char settings[MAX_SETTINGS][2][256];
static int settings_count = 0;

static void copy(char *target, size_t size, const char *source)
{
    snprintf(target, size, "%s", source ? source : "");
}

/* Reads cameras.txt into cameras; returns how many it holds. */
static int read_cameras(Camera *cameras)
{
    char line[512];
    int count = 0;
    FILE *file = fopen("cameras.txt", "r");
    if (file == NULL)
        return 0;

    while (count < MAX_CAMERAS && fgets(line, sizeof line, file) != NULL)
    {
        char *fields[4] = { "", "", "", "" };
        char *cursor = line;
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0')
            continue;

        for (int i = 0; i < 4 && cursor != NULL; i++)
        {
            fields[i] = cursor;
            cursor = strchr(cursor, ',');
            if (cursor != NULL)
                *cursor++ = '\0';
        }

        copy(cameras[count].ip_addr, sizeof cameras[count].ip_addr, fields[0]);
        copy(cameras[count].name, sizeof cameras[count].name, fields[1]);
        cameras[count].is_LC_media = strcmp(fields[2], "1") == 0;
        copy(cameras[count].camera_id, sizeof cameras[count].camera_id, fields[3]);
        count++;
    }

    fclose(file);
    return count;
}

/* Copies the camera at ip_addr into camera; returns 0 when no camera answers there. */
static int find_camera(const char *ip_addr, Camera *camera)
{
    Camera cameras[MAX_CAMERAS];
    int count = read_cameras(cameras);
    for (int i = 0; i < count; i++)
    {
        if (strcmp(cameras[i].ip_addr, ip_addr) == 0)
        {
            *camera = cameras[i];
            return 1;
        }
    }
    return 0;
}

int ExecuteSearch(void)
{
    found_count = read_cameras(found);
    return found_count;
}

void GetSearchItem(int index, SearchCamItem *item)
{
    if (index < 0 || index >= found_count)
        return;

    copy(item->ip_addr, sizeof item->ip_addr, found[index].ip_addr);
    copy(item->name, sizeof item->name, found[index].name);
    item->is_LC_media = found[index].is_LC_media;
}

void GetModelNameByIpAddress(const char *ip_addr, SearchCamItem *item)
{
    Camera camera;
    copy(item->name, sizeof item->name, find_camera(ip_addr, &camera) ? camera.name : "");
}

void GetCameraID(const char *ip_addr, CommandResult *cmd_result)
{
    Camera camera;
    copy(cmd_result->result, sizeof cmd_result->result, find_camera(ip_addr, &camera) ? camera.camera_id : "");
}

void SetupIpCamera(const char *model_name, const char *ip_address)
{
    /* One set of VISCA settings stands for whichever camera is set up: nothing to connect to. */
    (void)model_name;
    (void)ip_address;
}

int ExecuteViscaCommand(const char *visca_cmd, const char *visca_value)
{
    int i = 0;
    while (i < settings_count && strcmp(settings[i][0], visca_cmd) != 0)
        i++;
    if (i == MAX_SETTINGS)
        return -1;
    if (i == settings_count)
        settings_count++;

    copy(settings[i][0], sizeof settings[i][0], visca_cmd);
    copy(settings[i][1], sizeof settings[i][1], visca_value);
    return 0;
}

int ExecuteViscaGetSetting(const char *visca_cmd, CommandResult *cmd_result)
{
    for (int i = 0; i < settings_count; i++)
    {
        if (strcmp(settings[i][0], visca_cmd) == 0)
        {
            copy(cmd_result->result, sizeof cmd_result->result, settings[i][1]);
            return 0;
        }
    }
    copy(cmd_result->result, sizeof cmd_result->result, "");
    return -1;
}
