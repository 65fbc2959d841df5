// Stand-in for the Lumenera LuCam API (namespace Lumenera.USB) and its USB cameras, so that the program
// builds and runs where neither the SDK nor a camera can be had. It simulates two colour cameras that
// compute each frame from a test scene; with a real camera, reference the LuCam SDK instead.
using System;
using System.IO;

namespace Lumenera.USB
{
    internal class Camera
    {
        public int Id, SensorWidth, SensorHeight;
        public bool Open, Streaming;
        public float Exposure = 30f, Gain = 1f;
        public dll.LucamFrameFormat Format;
        public dll.LucamImageFormat Snapshot;

        public Camera(int id, dll.LucamPixelFormat pixelFormat, int width, int height)
        {
            Id = id;
            SensorWidth = width;
            SensorHeight = height;
            Format = new dll.LucamFrameFormat { Width = width, Height = height, PixelFormat = pixelFormat, SubSampleX = 1, SubSampleY = 1 };
        }
    }

    public static class dll
    {
        public enum LucamPixelFormat { GREYSCALE8, GREYSCALE16, RGB24, RGB48 }
        public enum LucamProperty { GAIN }
        public enum LucamStreamMode { STANDARD_STREAMING }
        public enum LucamCorrectionMatrix { SENSOR_5_5MP_S_QUALITY_1_PROFILE }
        public enum LucamDemosaicMethod { BILINEAR }
        public enum LucamShutterType { GLOBAL }
        public enum LucamReturnCodes { LUCAMERR_SUCCESS, LUCAMERR_LUCAMOPEN, LUCAMERR_NOTAVAILABLE, LUCAMERR_INVALIDHANDLE, LUCAMERR_NOTSTREAMING }

        public struct LucamFrameFormat
        {
            public int X, Y, Width, Height;
            public LucamPixelFormat PixelFormat;
            public int SubSampleX, SubSampleY, FlagsX, FlagsY;
        }

        public struct LucamImageFormat
        {
            public int Width, Height;
            public LucamPixelFormat PixelFormat;
        }

        public struct LucamSnapshot
        {
            public float Exposure, Gain, GainRed, GainBlue, GainGrn1, GainGrn2, StrobeDelay, ExposureDelay, Timeout, flReserved1, flReserved2;
            public bool UseHwTrigger, BufferLastFrame;
            public int StrobeFlags, ulReserved2;
            public LucamShutterType ShutterType;
            public LucamFrameFormat Format;
        }

        public struct LucamConversion
        {
            public LucamDemosaicMethod DemosaicMethod;
            public LucamCorrectionMatrix CorrectionMatrix;
        }

        internal static LucamReturnCodes Error;
        internal static readonly Camera[] Cameras = { new Camera(390, LucamPixelFormat.GREYSCALE8, 3008, 2000), new Camera(100, LucamPixelFormat.GREYSCALE16, 1280, 1024) };

        internal static Camera Find(IntPtr hCamera)
        {
            int index = hCamera.ToInt32();
            if (index >= 1 && index <= Cameras.Length && Cameras[index - 1].Open)
            {
                return Cameras[index - 1];
            }
            Error = LucamReturnCodes.LUCAMERR_INVALIDHANDLE;
            return null;
        }

        public static int LucamNumCameras()
        {
            return Cameras.Length;
        }

        /// <summary>
        /// The frameRate argument is ignored in this stub, while LuCam also sets the camera's frame
        /// rate from it.
        /// </summary>
        public static bool LucamSetFormat(IntPtr hCamera, ref LucamFrameFormat format, float frameRate)
        {
            Camera camera = Find(hCamera);
            if (camera != null)
            {
                camera.Format = format;
            }
            return camera != null;
        }

        /// <summary>
        /// Any mode turns streaming on, and hWnd is ignored in this stub. In LuCam the mode decides
        /// whether streaming starts or stops.
        /// </summary>
        public static bool LucamStreamVideoControl(IntPtr hCamera, LucamStreamMode mode, int hWnd)
        {
            Camera camera = Find(hCamera);
            if (camera != null)
            {
                camera.Streaming = true;
            }
            return camera != null;
        }

        // No preview window is ever opened, so there is none to close.
        public static bool LucamDestroyDisplayWindow(IntPtr hCamera)
        {
            return Find(hCamera) != null;
        }

        public static bool LucamTakeVideo(IntPtr hCamera, int numFrames, byte[] buffer)
        {
            Camera camera = Find(hCamera);
            if (camera == null)
            {
                return false;
            }
            if (!camera.Streaming)
            {
                Error = LucamReturnCodes.LUCAMERR_NOTSTREAMING;
                return false;
            }
            float scale = camera.Exposure * camera.Gain;
            return Expose(camera, camera.Format, buffer, scale, scale, scale, scale);
        }

        public static bool LucamTakeSnapshot(IntPtr hCamera, ref LucamSnapshot snapshot, byte[] buffer)
        {
            Camera camera = Find(hCamera);
            if (camera == null)
            {
                return false;
            }
            float scale = snapshot.Exposure * snapshot.Gain;
            camera.Snapshot = new LucamImageFormat { Width = snapshot.Format.Width, Height = snapshot.Format.Height, PixelFormat = snapshot.Format.PixelFormat };
            return Expose(camera, snapshot.Format, buffer, scale * snapshot.GainRed, scale * snapshot.GainGrn1, scale * snapshot.GainGrn2, scale * snapshot.GainBlue);
        }

        // Lays out a colour gradient over the format's region as an RGGB Bayer mosaic, full scale at exposure (ms) x gain = 100.
        private static bool Expose(Camera camera, LucamFrameFormat format, byte[] buffer, params float[] scales)
        {
            int width = format.Width / format.SubSampleX, height = format.Height / format.SubSampleY;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double sceneX = (double)(format.X + x * format.SubSampleX) / camera.SensorWidth;
                    double sceneY = (double)(format.Y + y * format.SubSampleY) / camera.SensorHeight;
                    int colour = (x & 1) + (y & 1);
                    double scene = colour == 0 ? sceneX : colour == 1 ? sceneY : 1 - sceneX;
                    Write(buffer, y * width + x, format.PixelFormat == LucamPixelFormat.GREYSCALE16, scene * scales[(y & 1) * 2 + (x & 1)] / 100);
                }
            }
            return true;
        }

        /// <summary>
        /// The handle and the conversion settings are not used in this stub. LuCam demosaics with
        /// the chosen method and applies the chosen correction matrix.
        /// </summary>
        public static bool LucamConvertFrameToRgb24(IntPtr hCamera, byte[] dest, byte[] src, int width, int height, LucamPixelFormat pixelFormat, ref LucamConversion conversion)
        {
            return Demosaic(dest, src, width, height, pixelFormat, false);
        }

        public static bool LucamConvertFrameToRgb48(IntPtr hCamera, byte[] dest, byte[] src, int width, int height, LucamPixelFormat pixelFormat, ref LucamConversion conversion)
        {
            return Demosaic(dest, src, width, height, pixelFormat, true);
        }

        // Bilinear, with no colour correction: a pixel keeps its own colour and takes each other one as the mean of its neighbours of that colour.
        private static bool Demosaic(byte[] dest, byte[] src, int width, int height, LucamPixelFormat pixelFormat, bool wide)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int colour = 0; colour < 3; colour++)
                    {
                        int reach = colour == (x & 1) + (y & 1) ? 0 : 1, count = 0;
                        double sum = 0;
                        for (int ny = Math.Max(0, y - reach); ny <= Math.Min(height - 1, y + reach); ny++)
                        {
                            for (int nx = Math.Max(0, x - reach); nx <= Math.Min(width - 1, x + reach); nx++)
                            {
                                if ((nx & 1) + (ny & 1) == colour)
                                {
                                    sum += Read(src, ny * width + nx, pixelFormat == LucamPixelFormat.GREYSCALE16);
                                    count++;
                                }
                            }
                        }
                        Write(dest, (y * width + x) * 3 + 2 - colour, wide, sum / count);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// This stub always writes a 24-bit BMP, whatever the path's extension. LuCam picks the
        /// file type from the extension.
        /// </summary>
        public static bool LucamSaveImageEx(IntPtr hCamera, int width, int height, LucamPixelFormat pixelFormat, byte[] data, string path)
        {
            bool wide = pixelFormat == LucamPixelFormat.GREYSCALE16 || pixelFormat == LucamPixelFormat.RGB48;
            int channels = pixelFormat >= LucamPixelFormat.RGB24 ? 3 : 1, stride = (width * 3 + 3) & ~3;
            using (BinaryWriter writer = new BinaryWriter(File.Create(path.TrimEnd('\0').Replace('\\', Path.DirectorySeparatorChar))))
            {
                writer.Write((short)0x4D42);
                foreach (int field in new[] { 54 + stride * height, 0, 54, 40, width, height, 1 | 24 << 16, 0, 0, 0, 0, 0, 0 })
                {
                    writer.Write(field);
                }
                byte[] row = new byte[stride];
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int i = 0; i < width * 3; i++)
                    {
                        row[i] = (byte)Math.Round(255 * Read(data, (y * width + i / 3) * channels + i % channels, wide));
                    }
                    writer.Write(row);
                }
            }
            return true;
        }

        private static double Read(byte[] buffer, int index, bool wide)
        {
            return wide ? (buffer[2 * index] | buffer[2 * index + 1] << 8) / 65535.0 : buffer[index] / 255.0;
        }

        private static void Write(byte[] buffer, int index, bool wide, double value)
        {
            int level = (int)Math.Round(Math.Max(0, Math.Min(1, value)) * (wide ? 65535 : 255));
            buffer[wide ? 2 * index : index] = (byte)level;
            if (wide)
            {
                buffer[2 * index + 1] = (byte)(level >> 8);
            }
        }
    }

    public static class api
    {
        private static Exception Failure(dll.LucamReturnCodes error)
        {
            dll.Error = error;
            return new InvalidOperationException(LastErrorString());
        }

        private static Camera Find(IntPtr hCamera)
        {
            return dll.Find(hCamera) ?? throw Failure(dll.LucamReturnCodes.LUCAMERR_INVALIDHANDLE);
        }

        public static IntPtr CameraOpen(int index)
        {
            if (index < 1 || index > dll.Cameras.Length)
            {
                throw Failure(dll.LucamReturnCodes.LUCAMERR_NOTAVAILABLE);
            }
            if (dll.Cameras[index - 1].Open)
            {
                throw Failure(dll.LucamReturnCodes.LUCAMERR_LUCAMOPEN);
            }
            dll.Cameras[index - 1].Open = true;
            return new IntPtr(index);
        }

        public static int GetCameraId(IntPtr hCamera)
        {
            return Find(hCamera).Id;
        }

        public static dll.LucamFrameFormat GetFormat(IntPtr hCamera)
        {
            return Find(hCamera).Format;
        }

        /// <summary>
        /// The property argument is ignored and the gain is always returned in this stub. LuCam
        /// returns the value of the property asked for.
        /// </summary>
        public static float GetProperty(IntPtr hCamera, dll.LucamProperty property)
        {
            return Find(hCamera).Gain;
        }

        public static dll.LucamImageFormat GetImageFormat(IntPtr hCamera)
        {
            return Find(hCamera).Snapshot;
        }

        public static void CameraClose(IntPtr hCamera)
        {
            Camera camera = Find(hCamera);
            camera.Open = false;
            camera.Streaming = false;
        }

        public static dll.LucamReturnCodes LastError()
        {
            return dll.Error;
        }

        public static string LastErrorString()
        {
            return dll.Error.ToString();
        }
    }
}
