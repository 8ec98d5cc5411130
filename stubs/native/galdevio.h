// Part of the plain C++ stand-ins for the native libraries galdevio_face_system and galdevio_face3d,
// which can't be had here. The structs match the C# ones in src/ byte for byte.
#pragma once
#include <cstdint>

namespace galdevio {
#pragma pack(push, 4)
struct FaceData {
    uint16_t ID;
    uint16_t pad1[3];
    uint32_t pad2[2];
    float x, y, width, height;
    float yaw_degree, pitch_degree, roll_degree;
    float mouthOcclusionConfidence;
    float modelView[16];
    float aniParamFloats[16];
    float shapeParamFloats[16];
    float markFloats[106 * 2];
    float vertFloats[1220 * 3];
};
#pragma pack(pop)
static_assert(sizeof(FaceData) == 15728, "FaceData must match the C# struct");
}
