// Stand-in for MMC (mmc.exe, a Windows host program) and its snap-in framework: it loads a snap-in,
// initializes it, shows its root node's name and shuts it down.
using System;
using System.Drawing;

namespace Microsoft.ManagementConsole
{
    public abstract class SnapIn
    {
        public ScopeNode RootNode { get; set; }

        public SnapInImageList SmallImages { get; } = new SnapInImageList();

        public SnapInImageList LargeImages { get; } = new SnapInImageList();

        protected abstract void OnInitialize();

        protected abstract void OnShutdown();

        public static void Main(string[] args)
        {
            var snapIn = (SnapIn)Activator.CreateInstance(Type.GetType(args[0], true));
            Console.WriteLine($"Images: {snapIn.SmallImages.Count} small, {snapIn.LargeImages.Count} large");
            try
            {
                snapIn.OnInitialize();
                Console.WriteLine(snapIn.RootNode.DisplayName);
            }
            finally
            {
                snapIn.OnShutdown();
            }
        }
    }

    public sealed class SnapInImageList
    {
        public Color TransparentColor { get; set; }

        public int Count { get; private set; }

        public void AddStrip(Bitmap strip) => Count += strip.Width / strip.Height;
    }

    public class ScopeNode
    {
        public string DisplayName { get; set; }
    }
}
