// A plain stand-in for the native 3D face fitter galdevio_face3d, which can't be had here.
// Init marks the context ready when folderPath names an existing folder; Release clears the mark.
// Fit3D writes modelView row-major: the rotation yaw about y, pitch about x, roll about z, and the
// translation (box centre x, box centre y, 1000 / box width) in elements 3, 7 and 11. From
// HeadPose_BlendShape on, its rule for the weights is: animation weight i = (i + 1) / 16 * height /
// (width + height), shape weight i = (i + 1) / 16 * width / (width + height), from the face's box.
#include "galdevio.h"
#include <cmath>
#include <sys/stat.h>

namespace galdevio {
#pragma pack(push, 4)
struct FaceContext3D {
    char folderPath[264];
    uint16_t level;
    uint8_t modelSpace[820];
    uint32_t pad;
};
#pragma pack(pop)
static_assert(sizeof(FaceContext3D) == 1092, "FaceContext3D must match Face3DLib.Context3D");

void Init(FaceContext3D& context) __asm__("_ZN7galdevio4InitERNS_13FaceContext3DE");
void Release(FaceContext3D& context) __asm__("_ZN7galdevio7ReleaseERNS_13FaceContext3DE");
void Fit3D(FaceContext3D& context, FaceData& face) __asm__("_ZN7galdevio5Fit3DERNS_13FaceContext3DERNS_8FaceDataE");

void Init(FaceContext3D& context) {
    struct stat folder;
    context.modelSpace[0] = stat(context.folderPath, &folder) == 0 && S_ISDIR(folder.st_mode);
}

void Release(FaceContext3D& context) { context.modelSpace[0] = 0; }

void Fit3D(FaceContext3D& context, FaceData& face) {
    if (!context.modelSpace[0])
        return;
    const double rad = M_PI / 180;
    double cy = cos(face.yaw_degree * rad), sy = sin(face.yaw_degree * rad);
    double cp = cos(face.pitch_degree * rad), sp = sin(face.pitch_degree * rad);
    double cr = cos(face.roll_degree * rad), sr = sin(face.roll_degree * rad);
    const double yaw[3][3] = {{cy, 0, sy}, {0, 1, 0}, {-sy, 0, cy}};
    const double pitch[3][3] = {{1, 0, 0}, {0, cp, -sp}, {0, sp, cp}};
    const double roll[3][3] = {{cr, -sr, 0}, {sr, cr, 0}, {0, 0, 1}};
    double yp[3][3] = {};
    for (int r = 0; r < 3; r++)
        for (int c = 0; c < 3; c++)
            for (int k = 0; k < 3; k++)
                yp[r][c] += yaw[r][k] * pitch[k][c];
    float* m = face.modelView;
    for (int r = 0; r < 3; r++)
        for (int c = 0; c < 3; c++)
            m[r * 4 + c] = float(yp[r][0] * roll[0][c] + yp[r][1] * roll[1][c] + yp[r][2] * roll[2][c]);
    m[3] = face.x + face.width / 2;
    m[7] = face.y + face.height / 2;
    m[11] = 1000 / face.width;
    m[12] = m[13] = m[14] = 0;
    m[15] = 1;
    if (context.level < 1)
        return;
    for (int i = 0; i < 16; i++) {
        face.aniParamFloats[i] = (i + 1) / 16.0f * face.height / (face.width + face.height);
        face.shapeParamFloats[i] = (i + 1) / 16.0f * face.width / (face.width + face.height);
    }
}
}
