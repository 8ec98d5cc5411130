// A plain stand-in for the native face detector galdevio_face_system, which can't be had here.
// Init needs the stand-in model file face_detector in folderPath, else it sets maxCount to 0.
// Detect takes each 4-connected region of pixels of 128 or more as one face, numbered in the order
// in which scanning rows top to bottom meets its first pixel, and writes at most maxCount of them:
// the region's bounding box, and as roll the tilt of its long axis from vertical, counterclockwise
// as seen, from its second central moments. Release sets maxCount to 0.
#include "galdevio.h"
#include <algorithm>
#include <cmath>
#include <cstdio>
#include <cstring>
#include <string>
#include <vector>

namespace galdevio {
#pragma pack(push, 4)
struct FaceContext {
    uint32_t pad0;
    char folderPath[260];
    uint16_t logStateMode, maxCount, featureModuleUpdated, faceFrontIndex;
    uint16_t pad1[2];
    float detectableSize;
    uint16_t enableDetectOcclusion;
    uint16_t pad2[1];
    char* InitPath;
};
struct ImageData {
    uint8_t* data;
    int32_t width, height;
};
#pragma pack(pop)
static_assert(sizeof(FaceContext) == 292, "FaceContext must match FaceLib.Context");
static_assert(sizeof(ImageData) == 16, "ImageData must match the C# struct");

void Init(FaceContext& context) __asm__("_ZN7galdevio4InitERNS_11FaceContextE");
void Release(FaceContext& context) __asm__("_ZN7galdevio7ReleaseERNS_11FaceContextE");
uint32_t Detect(FaceContext& context, ImageData& image, FaceData* faces)
    __asm__("_ZN7galdevio6DetectERNS_11FaceContextERNS_9ImageDataEPNS_8FaceDataE");

void Init(FaceContext& context) {
    std::string folder(context.folderPath, strnlen(context.folderPath, sizeof context.folderPath));
    FILE* model = fopen((folder + "/face_detector").c_str(), "rb");
    if (!model) {
        context.maxCount = 0;
        return;
    }
    fclose(model);
}

void Release(FaceContext& context) { context.maxCount = 0; }

uint32_t Detect(FaceContext& context, ImageData& image, FaceData* faces) {
    const int w = image.width, h = image.height;
    std::vector<bool> seen(size_t(w) * h);
    std::vector<int> stack;
    uint32_t count = 0;
    for (int start = 0; start < w * h && count < context.maxCount; start++) {
        if (seen[start] || image.data[start] < 128)
            continue;
        int minX = w, minY = h, maxX = -1, maxY = -1;
        double n = 0, sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0;
        seen[start] = true;
        stack.push_back(start);
        while (!stack.empty()) {
            int p = stack.back(), x = p % w, y = p / w;
            stack.pop_back();
            minX = std::min(minX, x); maxX = std::max(maxX, x);
            minY = std::min(minY, y); maxY = std::max(maxY, y);
            n++; sx += x; sy += y; sxx += double(x) * x; syy += double(y) * y; sxy += double(x) * y;
            const int next[4][2] = {{x - 1, y}, {x + 1, y}, {x, y - 1}, {x, y + 1}};
            for (auto& q : next) {
                int i = q[1] * w + q[0];
                if (q[0] >= 0 && q[0] < w && q[1] >= 0 && q[1] < h && !seen[i] && image.data[i] >= 128) {
                    seen[i] = true;
                    stack.push_back(i);
                }
            }
        }
        double mx = sx / n, my = sy / n;
        double mu20 = sxx / n - mx * mx, mu02 = syy / n - my * my, mu11 = sxy / n - mx * my;
        FaceData& face = faces[count];
        memset(&face, 0, sizeof face);
        face.ID = uint16_t(count++);
        face.x = minX;
        face.y = minY;
        face.width = maxX - minX + 1;
        face.height = maxY - minY + 1;
        face.roll_degree = float(0.5 * std::atan2(2 * mu11, mu02 - mu20) * 180 / M_PI);
    }
    return count;
}
}
