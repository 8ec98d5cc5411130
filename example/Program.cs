// The game script's part: starts both libraries, detects and fits the faces of each 8-bit binary
// PGM (P5) image named on the command line, prints what it found, and releases both.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Galdevio;
using UnityEngine;

const ushort MaxCount = 8;
var context = new FaceLib.Context { maxCount = MaxCount, InitPath = Path.Combine(Application.persistentDataPath, "facemodel") };
FaceLib.Init(ref context);
var context3D = new Face3DLib.Context3D();
context3D.fitParam.level = LevelOf3DProcess.HeadPose_BlendShape;
Face3DLib.Init(ref context3D);

var faces = new FaceData[MaxCount];
var animation = new float[FaceData.NumAnimationWeights];
var shape = new float[FaceData.NumShapeWeights];
foreach (var file in args)
{
    var (pixels, width, height) = ReadPgm(file);
    uint count;
    unsafe
    {
        fixed (byte* data = pixels)
        fixed (FaceData* found = faces)
        {
            var image = new ImageData { data = data, width = width, height = height };
            count = FaceLib.Detect(ref context, ref image, found);
        }
    }
    Console.WriteLine($"{file}: {count} face(s)");
    for (int i = 0; i < count; i++)
    {
        ref var face = ref faces[i];
        Console.WriteLine($"  face {face.ID}: box x {face.box.x} y {face.box.y} width {face.box.width} height {face.box.height}, roll {face.faceOrientation.roll_degree:F1}");
        Face3DLib.Process(ref context3D, ref face);
        unsafe
        {
            fixed (float* a = animation, s = shape)
            {
                face.GetAnimation(a);
                face.GetShape(s);
            }
        }
        face.GetEyeRotation(out var left, out var right);
        var pose = face.HeadPose;
        Console.WriteLine($"    head position {pose.position}, rotation {pose.rotation}");
        Console.WriteLine($"    animation {string.Join(" ", animation.Select(w => w.ToString("F1")))}");
        Console.WriteLine($"    shape {string.Join(" ", shape.Select(w => w.ToString("F1")))}");
        Console.WriteLine($"    eyes {left} {right}");
    }
}
FaceLib.Release(ref context);
Face3DLib.Release(ref context3D);

// An 8-bit binary PGM: "P5", width, height and maxval separated by white space (# starts a
// comment), one white space character, then width * height bytes, rows top to bottom.
static (byte[] pixels, int width, int height) ReadPgm(string file)
{
    var bytes = File.ReadAllBytes(file);
    int at = 0;
    string Next()
    {
        var token = new StringBuilder();
        while (true)
        {
            char c = (char)bytes[at++];
            if (c == '#')
                while (bytes[at++] != '\n') { }
            else if (!char.IsWhiteSpace(c))
                token.Append(c);
            else if (token.Length > 0)
                return token.ToString();
        }
    }
    if (Next() != "P5")
        throw new InvalidDataException($"{file} is not a binary PGM (P5)");
    int width = int.Parse(Next()), height = int.Parse(Next());
    if (int.Parse(Next()) > 255)
        throw new InvalidDataException($"{file} is not an 8-bit PGM");
    return (bytes.AsSpan(at, width * height).ToArray(), width, height);
}
