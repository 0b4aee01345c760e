// Stand-in for the host FFmpeg bindings: one video frame decoded by the system's ffmpeg program.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Daldarix.Exchange.FFmpeg
{
    public class FFmpegMethods
    {
        // Decodes the frame at the given time into pixelData as R, G, B, A bytes; exception gets the error text, or null.
        public void GetFrameAtTime(string videoLocation, double seconds, ref byte[] pixelData, out string exception)
        {
            exception = null;
            var program = FindProgram();
            if (program == null)
            {
                exception = "ffmpeg is not installed: no ffmpeg program on the PATH.";
                return;
            }
            var start = new ProcessStartInfo
            {
                FileName = program,
                Arguments = "-v error -ss " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " -i \"" + videoLocation.Replace("\"", "\\\"") + "\" -frames:v 1 -f rawvideo -pix_fmt rgba -",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            try
            {
                using (var process = Process.Start(start))
                using (var frame = new MemoryStream())
                {
                    var errors = process.StandardError.ReadToEndAsync();
                    process.StandardOutput.BaseStream.CopyTo(frame);
                    process.WaitForExit();
                    if (process.ExitCode != 0 || frame.Length == 0)
                    {
                        exception = "ffmpeg could not decode a frame at " + seconds + " s of " + videoLocation + ": " + errors.Result.Trim();
                        return;
                    }
                    var bytes = frame.ToArray();
                    Array.Copy(bytes, pixelData, Math.Min(bytes.Length, pixelData.Length));
                }
            }
            catch (Exception e)
            {
                exception = e.Message;
            }
        }

        private static string FindProgram()
        {
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            return path.Split(Path.PathSeparator)
                .Where(d => d.Length > 0)
                .SelectMany(d => new[] { Path.Combine(d, "ffmpeg"), Path.Combine(d, "ffmpeg.exe") })
                .FirstOrDefault(File.Exists);
        }
    }
}
