/*
 * Binds the native face detection library for the running platform and drives its session. Init
 * runs Load to choose platform entry points, copies the context's InitPath into its fixed byte
 * buffer, and passes each model asset from Resources to ModelLib.CreateBinary. Only then does it
 * call native init and check maxCount. Detect hands a grey image and a caller-owned FaceData
 * buffer to native code and returns the face count. Release ends the session; both Detect and
 * Release do nothing before Init.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using System.IO;

namespace Galdevio
{
    /// <summary>
    /// An 8-bit grey image for Detect: data points to width * height pixels, rows top to bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct ImageData
    {
        public byte* data;
        public int width;
        public int height;
    }

    public static class FaceLib
    {
        /// <summary>
        /// Returns the number of faces found as a uint; faces is a raw pointer to the caller's
        /// buffer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal unsafe delegate uint DetectFn(ref Context context, ref ImageData image, FaceData* faces);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void contextFn(ref Context context);

        // 4
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public unsafe struct Context
        {
            internal ModelPath modelPath;
            public ushort logStateMode;
            /// <summary>
            /// Init checks this after native init and treats zero as an error.
            /// </summary>
            public ushort maxCount;
            public ushort featureModuleUpdated;
            public ushort faceFrontIndex;
            private fixed ushort _pad1[2];
            public float detectableSize;
            public ushort enableDetectOcclusion;
            private fixed ushort _pad2[1];
            /// <summary>
            /// Must not be null: Init reads its Length first, so a null path throws
            /// NullReferenceException before anything is loaded.
            /// </summary>
            public string InitPath;
        };

        // 4
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public unsafe struct ModelPath
        {
            /// <summary>
            /// The four padding bytes put folderPath at offset 4; its 260 bytes hold up to 259
            /// characters plus a terminator.
            /// </summary>
            private fixed uint _pad[1];
            public fixed byte folderPath[260];
        }

        /// <summary>
        /// Stay null until Load runs; Release and Detect check for that.
        /// </summary>
        private static contextFn    InitNative;
        private static contextFn    ReleaseNative;
        private static DetectFn           DetectNative;

        /// <summary>
        /// Same mangling scheme as Face3DLib, but over FaceContext and a separate library, so the
        /// two classes bind and initialize independently.
        /// </summary>
        [DllImport("galdevio_face_system", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_ZN7galdevio4InitERNS_11FaceContextE")]
        static extern void InitOSX        (ref Context context);

        [DllImport("galdevio_face_system", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_ZN7galdevio7ReleaseERNS_11FaceContextE")]
        static extern void ReleaseOSX     (ref Context context);

        [DllImport("galdevio_face_system", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_ZN7galdevio6DetectERNS_11FaceContextERNS_9ImageDataEPNS_8FaceDataE")]
        static unsafe extern uint DetectOSX       (ref Context context, ref ImageData image, FaceData* faces);

        [DllImport("__Internal", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_ZN7galdevio4InitERNS_11FaceContextE")]
        static extern void InitIOS        (ref Context context);

        [DllImport("__Internal", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_ZN7galdevio7ReleaseERNS_11FaceContextE")]
        static extern void ReleaseIOS     (ref Context context);

        [DllImport("__Internal", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_ZN7galdevio6DetectERNS_11FaceContextERNS_9ImageDataEPNS_8FaceDataE")]
        static unsafe extern uint DetectIOS       (ref Context context, ref ImageData image, FaceData* faces);

        [DllImport("galdevio_face_system", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?Init@galdevio@@YAXAEAUFaceContext@1@@Z")]
        static extern void InitWin64      (ref Context context);

        [DllImport("galdevio_face_system", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?Release@galdevio@@YAXAEAUFaceContext@1@@Z")]
        static extern void ReleaseWin64   (ref Context context);

        [DllImport("galdevio_face_system", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?Detect@galdevio@@YAIAEAUFaceContext@1@AEAUImageData@1@PEAUFaceData@1@@Z")]
        static unsafe extern uint DetectWin64     (ref Context context, ref ImageData image, FaceData* faces);

        [DllImport("galdevio_face_system", CallingConvention = CallingConvention.Cdecl,  EntryPoint = "_ZN7galdevio4InitERNS_11FaceContextE")]
        static extern void InitAndroid(ref Context context);

        [DllImport("galdevio_face_system", CallingConvention = CallingConvention.Cdecl,  EntryPoint = "_ZN7galdevio7ReleaseERNS_11FaceContextE")]
        static extern void ReleaseAndroid(ref Context context);

        [DllImport("galdevio_face_system", CallingConvention = CallingConvention.Cdecl,  EntryPoint = "_ZN7galdevio6DetectERNS_11FaceContextERNS_9ImageDataEPNS_8FaceDataE")]
        static unsafe extern uint DetectAndroid(ref Context context, ref ImageData image, FaceData* faces);

        /// <summary>
        /// The order matters: the delegates are loaded first, then the path is copied, then model
        /// assets are written. Native init runs last and maxCount is checked after it.
        /// </summary>
        public static unsafe void Init(ref Context context)
        {
            Load();
            fixed (byte* tPath = context.modelPath.folderPath)
            {
                // Each char is copied as its low byte, so only ASCII paths come through intact. The
                // path and its terminator must fit, as in Face3DLib.Init.
                if (context.InitPath.Length > 259)
                    throw new ArgumentException("InitPath is longer than 259 characters.");
                for (int i = 0; i < context.InitPath.Length; i++) {
                    tPath[i] = (byte)context.InitPath[i];
                }
                // A 259-character path fills indices 0 to 258, and the terminator lands in index
                // 259, the last slot of the 260-byte buffer.
                tPath[context.InitPath.Length] = 0;
            }

            ModelLib.GetFaceModelPath(out string faceModelPath);
            // This path addresses a Resources folder, not the file system.
            var modelPath = Path.Combine(faceModelPath, "facemodel");

            // LoadAll returns every asset under that folder; each is loaded again by name as a
            // TextAsset, and the cast yields null for an asset of another type.
            var files = Resources.LoadAll(modelPath);
            foreach (var file in files)
            {
                var asset = Resources.Load(Path.Combine(modelPath, file.name)) as TextAsset;
                // A failure on one asset is only logged, so the loop goes on with the next file
                // and native init still runs.
                try
                {
                    ModelLib.CreateBinary(context.InitPath, asset);
                }

                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                }
            }
            InitNative(ref context);
            // The check reads whatever the native call left in maxCount. Zero only logs and
            // returns: the context is not released and no exception is thrown.
            if (context.maxCount == 0)
            {
                Debug.LogError("Current Face maxCount is 0 :( . Please Set maxCount you want and Start over");
                return;
            }
            Debug.Log($"Current maxCount : {context.maxCount}");
        }

        public static void Release(ref Context context)
        {
            if (ReleaseNative != null)
                ReleaseNative(ref context);
        }

        /// <summary>
        /// Returns 0 before Init, the same value as finding no faces. faces passes through
        /// unchanged, and its size is the caller's responsibility.
        /// </summary>
        public static unsafe uint Detect(ref Context context, ref ImageData image, FaceData* faces)
        {
            if (DetectNative == null)
                return 0;

            return DetectNative(ref context, ref image, faces);
        }
        /// <summary>
        /// Mirrors Face3DLib.Load with this class's own delegates: a single InitNative check, three
        /// assignments per platform, and NotSupportedException for any other platform.
        /// </summary>
        static unsafe void Load()
        {
            if (InitNative != null)
                return;

            Debug.LogWarningFormat("FaceLib.Platform: {0}", Application.platform);

            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    {
                        InitNative = InitOSX;
                        ReleaseNative = ReleaseOSX;
                        DetectNative = DetectOSX;
                        break;
                    }
                case RuntimePlatform.IPhonePlayer:
                    {
                        InitNative = InitIOS;
                        ReleaseNative = ReleaseIOS;
                        DetectNative = DetectIOS;
                        break;
                    }
                case RuntimePlatform.Android:
                    {
                        InitNative = InitAndroid;
                        ReleaseNative = ReleaseAndroid;
                        DetectNative = DetectAndroid;
                        break;
                    }
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    {
                        InitNative = InitWin64;
                        ReleaseNative = ReleaseWin64;
                        DetectNative = DetectWin64;
                        break;
                    }
                default:
                    throw new NotSupportedException(
                            string.Format(
                                "Galdevio.FaceLib is not available for {0}",
                                Application.platform));
            }
            // Reached only when a platform case matched, so it marks a completed binding.
            Debug.LogWarning(string.Format("FaceLib Loaded: {0}", Application.platform));
        }
    }
}
