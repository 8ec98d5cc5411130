using System.IO;
using UnityEngine;

namespace Galdevio
{
    /// <summary>
    /// Where the face model lies in Resources, and how FaceLib.Init unpacks it to disk.
    /// </summary>
    public static class ModelLib
    {
        /// <summary>
        /// The Resources folder that holds the face model; its files lie in its facemodel folder.
        /// </summary>
        public static void GetFaceModelPath(out string path)
        {
            path = "Galdevio";
        }

        /// <summary>
        /// Writes the asset's bytes to a file named after the asset in folder, creating the folder.
        /// </summary>
        public static void CreateBinary(string folder, TextAsset asset)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, asset.name), asset.bytes);
        }
    }
}
