// Plain stand-in for Zbx1425.DXDynamicTexture, which draws on a model's texture in BVE's Direct3D:
// here each texture's newest picture is kept as a bitmap, for the host to save.
using BveTypes.ClassWrappers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Zbx1425.DXDynamicTexture
{
    public static class TextureManager
    {
        public static List<TextureHandle> Handles { get; } = new List<TextureHandle>();

        public static TextureHandle Register(Model model, string textureFileName)
        {
            TextureHandle handle = new TextureHandle(Path.Combine(Path.GetDirectoryName(model.FileName), textureFileName));
            Handles.Add(handle);
            return handle;
        }
    }

    public class TextureHandle
    {
        private DateTime? lastUpdate;

        internal TextureHandle(string fileName)
        {
            using (Image image = Image.FromFile(fileName))
            {
                Width = image.Width;
                Height = image.Height;
            }
        }

        public int Width { get; }
        public int Height { get; }
        public Bitmap Picture { get; private set; }

        public bool HasEnoughTimePassed(int updatesPerSecond) => lastUpdate == null || DateTime.UtcNow - lastUpdate >= TimeSpan.FromSeconds(1.0 / updatesPerSecond);

        public void Update(GDIHelper helper)
        {
            Picture = new Bitmap(helper.Bitmap);
            lastUpdate = DateTime.UtcNow;
        }
    }

    public class GDIHelper
    {
        public GDIHelper(int width, int height)
        {
            Bitmap = new Bitmap(width, height);
            Graphics = Graphics.FromImage(Bitmap);
        }

        public Bitmap Bitmap { get; }
        public Graphics Graphics { get; }
    }
}
