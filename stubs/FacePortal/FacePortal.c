/*
 * Stand-in for the face vendor's native FacePortal.dll (the ReadSense portal SDK): sign-in, device registration,
 * recognition against the faces registered through it, and customer creation. Faces are told apart by the bytes
 * of the picture given (an FNV-1a hash); the gallery lives in this process.
 */
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <time.h>

#if defined(__i386__)
#define API __attribute__((stdcall))
#else
#define API
#endif

typedef struct { const char *phone; const char *password; } admin_s;
typedef struct { char phone[64]; char device[64]; } session_t;
typedef struct { unsigned long long hash; char group[64]; char uuid[40]; } face_t;

#define MAX_FACES 4096
static face_t faces[MAX_FACES];
static int face_count = 0;

static unsigned long long fnv1a(const unsigned char *data, int len)
{
    unsigned long long h = 1469598103934665603ULL;
    for (int i = 0; i < len; i++) { h ^= data[i]; h *= 1099511628211ULL; }
    return h;
}

static void copy_str(char *dst, const char *src, int size)
{
    strncpy(dst, src ? src : "", size - 1);
    dst[size - 1] = 0;
}

/* 0 ok, -1 no account or password */
API int rsFacePortalLogin(void **handle, admin_s *admin)
{
    *handle = NULL;
    if (admin == NULL || admin->phone == NULL || admin->password == NULL || !admin->phone[0] || !admin->password[0]) return -1;
    session_t *s = calloc(1, sizeof(session_t));
    copy_str(s->phone, admin->phone, sizeof(s->phone));
    *handle = s;
    return 0;
}

/* 0 ok, -1 not signed in */
API int rsFacePortalLogout(void **handle)
{
    if (handle == NULL || *handle == NULL) return -1;
    free(*handle);
    *handle = NULL;
    return 0;
}

/* 0 ok, -1 not signed in, -2 no device id */
API int rsFacePortalRegisterDevice(void *handle, const char *device_id)
{
    if (handle == NULL) return -1;
    if (device_id == NULL || !device_id[0]) return -2;
    copy_str(((session_t *)handle)->device, device_id, sizeof(((session_t *)handle)->device));
    return 0;
}

/* 0 found (uuid written), 1 no gallery (no group named), 2 not found, -1 not signed in or no device, -2 no picture */
API int rsFacePortalRecognition(void *handle, const unsigned char *data, int len, const char *group, char *uuid, int uuid_size)
{
    if (handle == NULL || !((session_t *)handle)->device[0]) return -1;
    if (data == NULL || len <= 0) return -2;
    if (uuid_size > 0) uuid[0] = 0;
    if (group == NULL || !group[0]) return 1;
    unsigned long long h = fnv1a(data, len);
    for (int i = 0; i < face_count; i++) {
        if (strcmp(faces[i].group, group) == 0 && faces[i].hash == h) { copy_str(uuid, faces[i].uuid, uuid_size); return 0; }
    }
    return 2;
}

/* 0 created (uuid written), -1 not signed in, -2 no picture, -3 gallery full */
API int rsFacePortalCreateCustomer(void *handle, const unsigned char *data, int len, const char *group, char *uuid, int uuid_size)
{
    if (handle == NULL) return -1;
    if (data == NULL || len <= 0) return -2;
    if (face_count >= MAX_FACES) return -3;
    face_t *f = &faces[face_count];
    f->hash = fnv1a(data, len);
    copy_str(f->group, group, sizeof(f->group));
    snprintf(f->uuid, sizeof(f->uuid), "%016llx%08lx%04x", f->hash, (unsigned long)time(NULL), face_count);
    face_count++;
    copy_str(uuid, f->uuid, uuid_size);
    return 0;
}
