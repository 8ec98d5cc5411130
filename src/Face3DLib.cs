/*
 * Binds the native 3D face-fitting library for the running platform and lays out the data it
 * exchanges with managed code. FaceData and Context3D mirror native structs byte for byte and are
 * passed by reference, so their field order, sizes and packing are part of the interface. Init
 * must come first: it runs Load to pick the platform entry points, writes Unity's persistent data
 * path into the context and calls native init. Process then fits one face per call and Release
 * ends the session. Both are no-ops until Load has assigned the delegates.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Galdevio
{
    /// <summary>
    /// Field order, sizes and Pack = 4 must match the native struct exactly, because Fit3D here and
    /// Detect in FaceLib hand this memory to native code by reference or pointer. Adding, removing
    /// or reordering a field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct FaceData // GALDEVIO_ALIGN_V4
    {
        /// <summary>
        /// Sizes markFloats as 106 * 2 = 212 floats, two per landmark.
        /// </summary>
        public const int NumLandmark             = 106;
        /// <summary>
        /// Serves as both the fixed-buffer length and the loop bound in GetAnimation, so a caller's
        /// output buffer needs at least 16 floats.
        /// </summary>
        public const ushort NumAnimationWeights  = 16;
        public const ushort NumShapeWeights      = 16;
        /// <summary>
        /// vertFloats holds 1220 * 3 = 3660 floats, three per vertex, which makes it most of the
        /// struct's size.
        /// </summary>
        public const ushort NumVerts             = 1220;

        // 4
        public ushort ID;
        /// <summary>
        /// Padding keeps box at the native offset: ID and three ushorts take 8 bytes, two uints add
        /// 8 more, so box starts at byte 16.
        /// </summary>
        private fixed ushort _pad1[3];
        private fixed uint _pad2[2];

        // 4
        public FaceBox box;

        // 3
        public FacePose faceOrientation;
        public float mouthOcclusionConfidence;

        // 16
        public Matrix4x4 modelView;

        // 64
        internal fixed float aniParamFloats[NumAnimationWeights];
        internal fixed float shapeParamFloats[NumShapeWeights];
        /// <summary>
        /// These two buffers close the layout, so changing NumLandmark or NumVerts changes the
        /// total struct size and must be matched on the native side.
        /// </summary>
        private fixed float markFloats[NumLandmark * 2];
        private fixed float vertFloats[NumVerts * 3];

        /// <summary>
        /// Four sequential floats, 16 bytes, with no padding between them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FaceBox
        {
            public float x;
            public float y;
            public float width;
            public float height;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FacePose
        {
            public float yaw_degree;
            public float pitch_degree;
            public float roll_degree;
        }

        /// <summary>
        /// Builds a new Pose from modelView on every access, so it always reflects the matrix
        /// currently in the struct.
        /// </summary>
        public Pose HeadPose   => new Pose(Position, Rotation);
        /// <summary>
        /// Position's indices show that the native matrix sits transposed in Unity's column-major
        /// storage, so the matrix is transposed back before Matrix4x4.rotation extracts the
        /// quaternion.
        /// </summary>
        private Quaternion Rotation { get { return modelView.transpose.rotation; } }
        /// <summary>
        /// Unity's indexer is column-major, so indices 3, 7 and 11 are m30, m31 and m32. This is
        /// the translation stored in the last column of the native matrix.
        /// </summary>
        private Vector3 Position { get { return new Vector3(modelView[3], modelView[7], modelView[11]); } }

        /// <summary>
        /// Copies the 16 animation weights into param, each multiplied by 100; a stored 0.35 comes
        /// out as 35. Nothing checks param, so it must point to at least NumAnimationWeights
        /// writable floats.
        /// </summary>
        public unsafe void GetAnimation(float* param)
        {
            fixed (float* weights = aniParamFloats)
            {
                for (int i = 0; i < NumAnimationWeights; ++i)
                    param[i] = weights[i] * 100.0f;
            }
        }

        /// <summary>
        /// Works like GetAnimation on the shape weights: 16 values, each scaled by 100, into a
        /// caller buffer of at least NumShapeWeights floats.
        /// </summary>
        public unsafe void GetShape(float* param)
        {
            fixed (float* weights = shapeParamFloats)
            {
                for (int i = 0; i < NumShapeWeights; ++i)
                    param[i] = weights[i] * 100.0f;
            }
        }

        public void GetEyeRotation(out Quaternion left, out Quaternion right)
        {
            // Both outputs are set to the identity rotation; no field of the face data is read.
            left = right = Quaternion.identity;
        }
    }

    /// <summary>
    /// The ushort backing keeps ProcParams two bytes wide, and Context3D's offsets depend on that
    /// width.
    /// </summary>
    public enum LevelOf3DProcess : ushort
    {
        HeadPose                = 0,
        HeadPose_BlendShape     = 1,
        HeadPose_BlendShape_Vertex = 2,
    };

    /// <summary>
    /// The fitting parameters in Context3D: level is how far the fitter goes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ProcParams
    {
        /// <summary>
        /// Stored in Context3D.fitParam, so it travels with the context into every native call.
        /// </summary>
        public LevelOf3DProcess level;
    }

    public static class Face3DLib
    {
        // 4
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public unsafe struct Context3D
        {
            /// <summary>
            /// Init writes at most 259 UTF-8 bytes of the data path into these 264 bytes.
            /// </summary>
            internal fixed byte folderPath[264];
            internal ProcParams fitParam;
            /// <summary>
            /// Managed code here never reads or writes these 820 bytes; they only pass to the
            /// native calls along with the context.
            /// </summary>
            internal fixed byte modelSpace[820];
            private uint _pad;
        }

        /// <summary>
        /// Null until Load assigns all three together; Process and Release test for null, while
        /// Init relies on Load having run.
        /// </summary>
        private static InitFn             InitNative;
        private static ReleaseFn          ReleaseNative;
        private static Fit3DFn            Fit3DNative;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void InitFn(ref Context3D context);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ReleaseFn(ref Context3D context);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Fit3DFn(ref Context3D context, ref FaceData face);

        /// <summary>
        /// Entry points are C++ mangled symbol names. OSX, iOS and Android use the Itanium form,
        /// Windows the MSVC form. A change to the native signature changes the symbol, and the
        /// binding then fails at its first call.
        /// </summary>
        [DllImport("galdevio_face3d", CallingConvention = CallingConvention.Cdecl,  EntryPoint = "_ZN7galdevio4InitERNS_13FaceContext3DE")]
        static extern void InitOSX(ref Context3D context);
        [DllImport("galdevio_face3d", CallingConvention = CallingConvention.Cdecl,  EntryPoint = "_ZN7galdevio7ReleaseERNS_13FaceContext3DE")]
        static extern void ReleaseOSX(ref Context3D context);
        [DllImport("galdevio_face3d", CallingConvention = CallingConvention.Cdecl,  EntryPoint = "_ZN7galdevio5Fit3DERNS_13FaceContext3DERNS_8FaceDataE")]
        static extern void Fit3DOSX(ref Context3D context, ref FaceData face);

        /// <summary>
        /// On iOS, Unity links native code into the player itself, so these imports name
        /// "__Internal" instead of a library.
        /// </summary>
        [DllImport("__Internal", CallingConvention = CallingConvention.Cdecl,  EntryPoint = "_ZN7galdevio4InitERNS_13FaceContext3DE")]
        static extern void InitIOS(ref Context3D context);
        [DllImport("__Internal", CallingConvention = CallingConvention.Cdecl,  EntryPoint = "_ZN7galdevio7ReleaseERNS_13FaceContext3DE")]
        static extern void ReleaseIOS(ref Context3D context);
        [DllImport("__Internal", CallingConvention = CallingConvention.Cdecl,  EntryPoint = "_ZN7galdevio5Fit3DERNS_13FaceContext3DERNS_8FaceDataE")]
        static extern void Fit3DIOS(ref Context3D context, ref FaceData face);

        [DllImport("galdevio_face3d", CallingConvention = CallingConvention.Cdecl,  EntryPoint = "?Init@galdevio@@YAXAEAUFaceContext3D@1@@Z")]
        static extern void InitWin64(ref Context3D context);
        [DllImport("galdevio_face3d", CallingConvention = CallingConvention.Cdecl,  EntryPoint = "?Release@galdevio@@YAXAEAUFaceContext3D@1@@Z")]
        static extern void ReleaseWin64(ref Context3D context);
        [DllImport("galdevio_face3d", CallingConvention = CallingConvention.Cdecl,  EntryPoint = "?Fit3D@galdevio@@YAXAEAUFaceContext3D@1@AEAUFaceData@1@@Z")]
        static extern void Fit3DWin64(ref Context3D context, ref FaceData face);

        [DllImport("galdevio_face3d", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_ZN7galdevio4InitERNS_13FaceContext3DE")]
        static extern void InitAndroid(ref Context3D context);
        [DllImport("galdevio_face3d", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_ZN7galdevio7ReleaseERNS_13FaceContext3DE")]
        static extern void ReleaseAndroid(ref Context3D context);
        [DllImport("galdevio_face3d", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_ZN7galdevio5Fit3DERNS_13FaceContext3DERNS_8FaceDataE")]
        static extern void Fit3DAndroid(ref Context3D context, ref FaceData face);

        /// <summary>
        /// Runs Load, then copies the path, then calls native init. On a platform Load does not
        /// support, the NotSupportedException leaves the context untouched.
        /// </summary>
        public static unsafe void Init(ref Context3D context)
        {
            Load();
            var path = Application.persistentDataPath;
            fixed (char* ptr = path)
            {
                fixed (byte* tPath = context.folderPath)
                    Encoding.UTF8.GetBytes(ptr, path.Length, tPath, 259);
            }
            // Load either assigned InitNative or threw, so it is non-null here.
            InitNative(ref context);
            Debug.Log("Face Fit3D folder Path : " + path);

        }

        /// <summary>
        /// Before Init this returns silently and leaves face unchanged.
        /// </summary>
        public static void Process(ref Context3D context, ref FaceData face)
        {
            if (Fit3DNative != null)
                Fit3DNative(ref context, ref face);
        }

        public static void Release(ref Context3D context)
        {
            if (ReleaseNative != null)
                ReleaseNative(ref context);
        }

        /// <summary>
        /// The InitNative check makes the binding happen once; the three delegates are always set
        /// together, so one check covers all of them.
        /// </summary>
        static void Load()
        {
            if (InitNative != null)
                return;

            // Logged at warning level, and only on the first successful pass, since later calls
            // return above.
            Debug.LogWarningFormat("Face3DLib.Platform: {0}", Application.platform);

            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    {
                        InitNative = InitOSX;
                        ReleaseNative = ReleaseOSX;
                        Fit3DNative = Fit3DOSX;
                        break;
                    }
                case RuntimePlatform.IPhonePlayer:
                    {
                        InitNative = InitIOS;
                        ReleaseNative = ReleaseIOS;
                        Fit3DNative = Fit3DIOS;
                        break;
                    }
                case RuntimePlatform.Android:
                    {
                        InitNative = InitAndroid;
                        ReleaseNative = ReleaseAndroid;
                        Fit3DNative = Fit3DAndroid;
                        break;
                    }
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    {
                        InitNative = InitWin64;
                        ReleaseNative = ReleaseWin64;
                        Fit3DNative = Fit3DWin64;
                        break;
                    }
                default:
                    // Any platform not listed, such as a Linux editor, ends here, and the
                    // exception reaches the caller of Init.
                    throw new NotSupportedException(
                            string.Format(
                                "Galdevio.Face3DLib is not available for {0}",
                                Application.platform));
            }
        }
    }
}
