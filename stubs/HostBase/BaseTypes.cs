// Stand-in for the host base types: camera enums, BasicMath, Constants and the application folder paths.
using System;
using System.IO;

namespace Daldarix.Common.Base.Types
{
    public enum CameraTypes
    {
        Perspective,
        Spherical,
        TurntableCamera
    }

    public enum CameraStereoTypes
    {
        None,
        Mono,
        Stereo,
        StereoBlackDiff,
        FourX4
    }

    public static class BasicMath
    {
        // The largest power of two not above value (0 for values below 1), e.g. 600 gives 512.
        public static int CalcClosestPowerOfTwoRoundDown(int value)
        {
            if (value < 1)
            {
                return 0;
            }
            var power = 1;
            while (power <= value / 2)
            {
                power *= 2;
            }
            return power;
        }
    }
}

namespace Daldarix.Common.Base
{
    public static class Constants
    {
        public const float PI = (float)Math.PI;
    }

    public static class PathSettings
    {
        public static FolderPaths FolderPaths { get; } = new FolderPaths();
    }

    public class FolderPaths
    {
        // A per-user temporary folder, created on first use.
        public string TempViz
        {
            get
            {
                var path = Path.Combine(Path.GetTempPath(), "Daldarix", "TempViz");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
