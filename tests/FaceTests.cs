using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Galdevio;
using UnityEngine;
using Xunit;

public class FaceTests
{
    /// <summary>
    /// With no initPath, each call gets a fresh empty temporary folder, so tests never share an
    /// unpacked model.
    /// </summary>
    static FaceLib.Context Started(ushort maxCount, string initPath = null)
    {
        var context = new FaceLib.Context { maxCount = maxCount, InitPath = initPath ?? Directory.CreateTempSubdirectory().FullName };
        FaceLib.Init(ref context);
        return context;
    }

    // A black image with a white rectangle at each (x, y, width, height).
    static unsafe uint Detect(ref FaceLib.Context context, FaceData[] faces, params (int x, int y, int w, int h)[] boxes)
    {
        // Each box must lie inside the 40 by 30 image. Array.Fill writes w bytes from y * 40 + x
        // on each row, so a box that is too wide runs into the next row instead of being clipped.
        const int Width = 40, Height = 30;
        var pixels = new byte[Width * Height];
        foreach (var b in boxes)
            for (int y = b.y; y < b.y + b.h; y++)
                Array.Fill(pixels, (byte)255, y * Width + b.x, b.w);
        fixed (byte* data = pixels)
        fixed (FaceData* found = faces)
        {
            var image = new ImageData { data = data, width = Width, height = Height };
            return FaceLib.Detect(ref context, ref image, found);
        }
    }

    [Fact]
    public void InitUnpacksTheFaceModelIntoInitPathAndKeepsMaxCount()
    {
        var context = Started(4, Path.Combine(Directory.CreateTempSubdirectory().FullName, "facemodel"));
        var model = Path.Combine(AppContext.BaseDirectory, "Resources/Galdevio/facemodel/face_detector.bytes");
        // The unpacked file has no extension, because the stub's TextAsset name drops ".bytes" and
        // CreateBinary names the file after the asset.
        Assert.Equal(File.ReadAllBytes(model), File.ReadAllBytes(Path.Combine(context.InitPath, "face_detector")));
        Assert.Equal(4, context.maxCount);

        // Again on the same context: a shorter path ends where it ends, and one that doesn't fit
        // folderPath with its terminator is refused.
        context.InitPath = Directory.CreateTempSubdirectory().FullName;
        FaceLib.Init(ref context);
        Assert.Equal(4, context.maxCount);
        context.InitPath = new string('a', 260);
        Assert.Throws<ArgumentException>(() => FaceLib.Init(ref context));
    }

    [Fact]
    public void DetectWritesEachFaceWithItsIdAndBox()
    {
        var context = Started(4);
        var faces = new FaceData[4];
        // The second box, at y 3, is expected as face 0, so the expected order follows the boxes'
        // positions in the image rather than the order of the arguments.
        Assert.Equal(2u, Detect(ref context, faces, (20, 12, 10, 15), (2, 3, 8, 6)));
        Assert.Equal(new ushort[] { 0, 1 }, new[] { faces[0].ID, faces[1].ID });
        Assert.Equal((2f, 3f, 8f, 6f), (faces[0].box.x, faces[0].box.y, faces[0].box.width, faces[0].box.height));
        Assert.Equal((20f, 12f, 10f, 15f), (faces[1].box.x, faces[1].box.y, faces[1].box.width, faces[1].box.height));
    }

    [Fact]
    public unsafe void ProcessFitsTheHeadPoseAndTheWeights()
    {
        var context = new Face3DLib.Context3D();
        context.fitParam.level = LevelOf3DProcess.HeadPose_BlendShape;
        Face3DLib.Init(ref context);
        var face = new FaceData { box = { x = 10, y = 20, width = 40, height = 60 }, faceOrientation = { roll_degree = 30 } };
        Face3DLib.Process(ref context, ref face);

        var pose = face.HeadPose;
        // The expected x 30 and y 50 are the box centre: 10 + 40 / 2 and 20 + 60 / 2.
        Assert.Equal((30f, 50f, 25f), (pose.position.x, pose.position.y, pose.position.z));
        Assert.Equal(0, pose.rotation.x, 1e-5);
        Assert.Equal(0, pose.rotation.y, 1e-5);
        // A roll of 30 degrees about z gives the half-angle quaternion (0, 0, sin 15°, cos 15°).
        Assert.Equal(Math.Sin(Math.PI / 12), pose.rotation.z, 1e-5);
        Assert.Equal(Math.Cos(Math.PI / 12), pose.rotation.w, 1e-5);
        float* animation = stackalloc float[16], shape = stackalloc float[16];
        face.GetAnimation(animation);
        face.GetShape(shape);
        for (int i = 0; i < 16; i++)
        {
            // Animation weights grow with the box height and shape weights with the width. For i =
            // 0 that is 60 / 16 = 3.75 and 40 / 16 = 2.5; for i = 15 it is 60 and 40.
            Assert.Equal((i + 1) / 16.0 * 60, animation[i], 1e-3);
            Assert.Equal((i + 1) / 16.0 * 40, shape[i], 1e-3);
        }
        face.GetEyeRotation(out var left, out var right);
        Assert.Equal(Quaternion.identity, left);
        Assert.Equal(Quaternion.identity, right);
    }

    [Fact]
    public void AfterReleaseNothingIsDetectedOrFitted()
    {
        var context = Started(4);
        FaceLib.Release(ref context);
        Assert.Equal(0u, Detect(ref context, new FaceData[4], (2, 3, 8, 6)));

        var context3D = new Face3DLib.Context3D();
        Face3DLib.Init(ref context3D);
        Face3DLib.Release(ref context3D);
        var face = new FaceData { box = { width = 10, height = 10 } };
        Face3DLib.Process(ref context3D, ref face);
        // A released 3D context leaves modelView as all zeros.
        Assert.Equal(default(Matrix4x4), face.modelView);
    }

    [Fact]
    public void AMaxCountOfZeroOrAModelThatCantBeUnpackedFindsNoFace()
    {
        // GetTempFileName creates a file, so InitPath names a file rather than a folder and the
        // model cannot be unpacked there.
        foreach (var context0 in new[] { Started(0), Started(4, Path.GetTempFileName()) })
        {
            // The foreach variable is read-only and cannot be passed by ref, so the context is
            // copied to a local first.
            var context = context0;
            Assert.Equal(0, context.maxCount);
            Assert.Equal(0u, Detect(ref context, new FaceData[4], (2, 3, 8, 6)));
        }
    }

    [Fact]
    public void DetectWritesNoMoreThanMaxCountFaces()
    {
        var context = Started(2);
        var faces = new FaceData[3];
        // The value 99 marks the third slot. It is still 99 afterwards, which shows that nothing
        // was written past maxCount even though the array had room.
        faces[2].ID = 99;
        Assert.Equal(2u, Detect(ref context, faces, (1, 1, 3, 3), (10, 1, 3, 3), (20, 1, 3, 3)));
        Assert.Equal(99, faces[2].ID);
    }

    // Load binds the entry points once per process, so each platform check runs on fresh copies
    // of the library and the Unity stand-in, whose platform no other test sees.
    class Fresh : AssemblyLoadContext
    {
        /// <summary>
        /// Returning null for any other assembly lets the default load context resolve it, so xUnit
        /// and the runtime libraries stay shared.
        /// </summary>
        protected override Assembly Load(AssemblyName name) =>
            name.Name is "Galdevio" or "UnityEngine" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }

    [Theory]
    [InlineData("Galdevio.FaceLib")]
    [InlineData("Galdevio.Face3DLib")]
    public void InitRefusesAnUnsupportedPlatform(string library)
    {
        var fresh = new Fresh();
        var unity = fresh.LoadFromAssemblyName(new AssemblyName("UnityEngine"));
        unity.GetType("UnityEngine.Application").GetProperty("platform")
            .SetValue(null, Enum.Parse(unity.GetType("UnityEngine.RuntimePlatform"), "LinuxPlayer"));
        var init = fresh.LoadFromAssemblyName(new AssemblyName("Galdevio")).GetType(library).GetMethod("Init");
        // Init takes its context by ref, so the parameter type is a by-ref type. GetElementType
        // gives the struct itself, and Activator creates a default instance of it.
        var context = Activator.CreateInstance(init.GetParameters()[0].ParameterType.GetElementType());
        // Reflection wraps whatever Init throws in a TargetInvocationException, so the
        // NotSupportedException is read from InnerException.
        var e = Assert.Throws<TargetInvocationException>(() => init.Invoke(null, new[] { context }));
        Assert.Contains("LinuxPlayer", Assert.IsType<NotSupportedException>(e.InnerException).Message);
    }
}
