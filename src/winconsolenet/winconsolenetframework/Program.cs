/*
 * Opens a Lumenera camera chosen by index from the console, streams video for a few seconds, grabs
 * one video frame and then one snapshot, and writes each as a BMP in the working directory. Both
 * captures share one raw FrameBuffer and one ImageBuffer sized from the video format, so the
 * snapshot format copies the video geometry to fit them. Whether a raw frame is converted to RGB
 * before saving depends only on whether the gain read at start is nonzero. Any exception jumps to
 * a handler that reports the last API error, and both paths wait for Escape before returning.
 */
using System;
using Lumenera.USB;

namespace winconsolenetframework
{
    class Program
    {
        /// <summary>
        /// Runs the whole session in one try block; the camera handle is closed only on the success
        /// path, after the snapshot is saved.
        /// </summary>
        static void Main(string[] args)
        {
            IntPtr hCamera = new IntPtr();
            int lastError = 0, numCams, cameraId;
            int FrameBufferSize, selection;
            int RgbBufferSize;
            float gain;
            byte[] FrameBuffer;
            byte[] ImageBuffer;
            dll.LucamFrameFormat videoFormat;
            dll.LucamImageFormat imgFormat;
            dll.LucamSnapshot snapshot = new dll.LucamSnapshot();
            dll.LucamConversion Conversionparams;
            dll.LucamPixelFormat videoPixelFormat = dll.LucamPixelFormat.GREYSCALE8;
            ConsoleKeyInfo key = new ConsoleKeyInfo();

            numCams = dll.LucamNumCameras();
            Console.Write("\nFound {0} cameras, Please select the one to connect to:", numCams);
            string input = Console.ReadLine();
            try
            {
                // A non-numeric entry makes Convert.ToInt32 throw, which reaches the handler with
                // no API error set, so only the exception message is printed.
                selection = Convert.ToInt32(input);
                hCamera = api.CameraOpen(selection);
                cameraId = api.GetCameraId(hCamera);

                videoFormat = api.GetFormat(hCamera);
                // Read once here and tested before both saves; a gain of exactly 0 skips RGB
                // conversion for both images.
                gain = api.GetProperty(hCamera, dll.LucamProperty.GAIN);

                // For camera id 390 only, width is forced to 2992 and 2x2 subsampling is set
                // before streaming, which halves each output dimension.
                if (cameraId == 390)
                {
                    videoFormat.Width = 2992;
                    videoFormat.SubSampleX = 2;
                    videoFormat.SubSampleY = 2;
                    dll.LucamSetFormat(hCamera, ref videoFormat, 1000000f);
                }

                dll.LucamStreamVideoControl(hCamera, dll.LucamStreamMode.STANDARD_STREAMING, 0);

                Console.WriteLine("\n\n Streaming video for 5 seconds.");

                // Counts down from 5 to 0, sleeping a second before printing each number, while
                // the stream runs.
                for (int i = 5; i >= 0; i--)
                {
                    System.Threading.Thread.Sleep(1000);
                    Console.Write(" " + i + "..");
                }
                Console.Write("\n");
                // Raw bytes per frame at one byte per pixel after subsampling; e.g. 2992 by 2000
                // with 2x2 subsampling gives 5,984,000 / 4 = 1,496,000 bytes.
                FrameBufferSize = (videoFormat.Width * videoFormat.Height) / (videoFormat.SubSampleY * videoFormat.SubSampleX);

                // Sixteen-bit greyscale needs two bytes per pixel, so the size doubles, e.g. to
                // 2,992,000 bytes.
                if (videoFormat.PixelFormat == dll.LucamPixelFormat.GREYSCALE16)
                {
                    FrameBufferSize *= 2;
                }

                FrameBuffer = new byte[FrameBufferSize];
                // RGB output takes three times the raw size, which covers both RGB24 from 8-bit
                // data and RGB48 from 16-bit data because FrameBufferSize was already doubled for
                // the latter.
                RgbBufferSize = (3 * FrameBufferSize);
                ImageBuffer = new byte[RgbBufferSize];

                if ((FrameBuffer != null) && (ImageBuffer != null))
                {
                    // Captures a single frame from the running stream into FrameBuffer.
                    dll.LucamTakeVideo(hCamera, 1, FrameBuffer);
                    Conversionparams.CorrectionMatrix = dll.LucamCorrectionMatrix.SENSOR_5_5MP_S_QUALITY_1_PROFILE;
                    Conversionparams.DemosaicMethod = dll.LucamDemosaicMethod.BILINEAR;
                    // Kept so the raw pixel format can be restored before the snapshot, since the
                    // conversion below overwrites it.
                    videoPixelFormat = videoFormat.PixelFormat;

                    if (gain != 0f)
                    {
                        if (videoFormat.PixelFormat == dll.LucamPixelFormat.GREYSCALE8)
                        {
                            // Conversion dimensions are the subsampled ones, matching the size
                            // used for FrameBuffer.
                            dll.LucamConvertFrameToRgb24(hCamera, ImageBuffer, FrameBuffer, (videoFormat.Width / videoFormat.SubSampleX), (videoFormat.Height / videoFormat.SubSampleY), videoFormat.PixelFormat, ref Conversionparams);
                            // Switching the format to RGB24 makes the GREYSCALE16 test below
                            // false, so at most one conversion runs, and tells the save call what
                            // ImageBuffer now holds.
                            videoFormat.PixelFormat = dll.LucamPixelFormat.RGB24;
                        }
                        if (videoFormat.PixelFormat == dll.LucamPixelFormat.GREYSCALE16)
                        {
                            dll.LucamConvertFrameToRgb48(hCamera, ImageBuffer, FrameBuffer, (videoFormat.Width / videoFormat.SubSampleX), (videoFormat.Height / videoFormat.SubSampleY), videoFormat.PixelFormat, ref Conversionparams);
                            videoFormat.PixelFormat = dll.LucamPixelFormat.RGB48;
                        }
                        // Saves the converted ImageBuffer; the path string carries a trailing null
                        // character.
                        dll.LucamSaveImageEx(hCamera, (videoFormat.Width / videoFormat.SubSampleX), (videoFormat.Height / videoFormat.SubSampleY), videoFormat.PixelFormat, ImageBuffer, ".\\Videoframe.bmp\0");
                    }
                    else
                    {
                        // With zero gain the raw frame is written with its own pixel format.
                        dll.LucamSaveImageEx(hCamera, (videoFormat.Width / videoFormat.SubSampleX), (videoFormat.Height / videoFormat.SubSampleY), videoFormat.PixelFormat, FrameBuffer, ".\\Videoframe.bmp\0");
                    }

                }

                dll.LucamDestroyDisplayWindow(hCamera);
                // Undoes the RGB format set by the conversion branch.
                videoFormat.PixelFormat = videoPixelFormat;
                // Snapshot settings are fixed values except for the frame geometry, which is
                // copied field by field from the video format so the snapshot fits the FrameBuffer
                // allocated for video.
                snapshot.BufferLastFrame = false;
                snapshot.Exposure = 50f;
                snapshot.ExposureDelay = 0f;
                snapshot.flReserved1 = 0f;
                snapshot.flReserved2 = 0f;
                snapshot.Format.FlagsX = videoFormat.FlagsX;
                snapshot.Format.FlagsY = videoFormat.FlagsY;
                snapshot.Format.Height = videoFormat.Height;
                snapshot.Format.SubSampleX = videoFormat.SubSampleX;
                snapshot.Format.SubSampleY = videoFormat.SubSampleY;
                snapshot.Format.Width = videoFormat.Width;
                snapshot.Format.X = videoFormat.X;
                snapshot.Format.Y = videoFormat.Y;
                snapshot.Gain = 1.5f;
                snapshot.GainBlue = 1f;
                snapshot.GainGrn1 = 1f;
                snapshot.GainGrn2 = 1f;
                snapshot.GainRed = 1f;
                snapshot.ShutterType = dll.LucamShutterType.GLOBAL;
                snapshot.StrobeDelay = 0f;
                snapshot.Timeout = 5000f;
                snapshot.ulReserved2 = 0;
                snapshot.UseHwTrigger = false;
                snapshot.StrobeFlags = 0;
                // Fills the same FrameBuffer, overwriting the video frame already saved.
                dll.LucamTakeSnapshot(hCamera, ref snapshot, FrameBuffer);
                // The image format is read back after the snapshot and drives the conversion and
                // save below.
                imgFormat = api.GetImageFormat(hCamera);
                Conversionparams.CorrectionMatrix = dll.LucamCorrectionMatrix.SENSOR_5_5MP_S_QUALITY_1_PROFILE;
                Conversionparams.DemosaicMethod = dll.LucamDemosaicMethod.BILINEAR;

                if (gain != 0f)
                {
                    if (imgFormat.PixelFormat == dll.LucamPixelFormat.GREYSCALE8)
                    {
                        // Width and height come from the image format divided by the video
                        // format's subsampling factors.
                        dll.LucamConvertFrameToRgb24(hCamera, ImageBuffer, FrameBuffer, (imgFormat.Width / videoFormat.SubSampleX), (imgFormat.Height / videoFormat.SubSampleY), imgFormat.PixelFormat, ref Conversionparams);
                        imgFormat.PixelFormat = dll.LucamPixelFormat.RGB24;
                    }
                    if (imgFormat.PixelFormat == dll.LucamPixelFormat.GREYSCALE16)
                    {
                        dll.LucamConvertFrameToRgb48(hCamera, ImageBuffer, FrameBuffer, (imgFormat.Width / videoFormat.SubSampleX), (imgFormat.Height / videoFormat.SubSampleY), imgFormat.PixelFormat, ref Conversionparams);
                        imgFormat.PixelFormat = dll.LucamPixelFormat.RGB48;
                    }
                    dll.LucamSaveImageEx(hCamera, (imgFormat.Width / videoFormat.SubSampleX), (imgFormat.Height / videoFormat.SubSampleY), imgFormat.PixelFormat, ImageBuffer, ".\\Snapshot.bmp\0");
                }
                else
                {
                    // In the zero-gain path the raw snapshot is labelled 8-bit greyscale when
                    // saved, whatever format was read back.
                    imgFormat.PixelFormat = dll.LucamPixelFormat.GREYSCALE8;
                    dll.LucamSaveImageEx(hCamera, (imgFormat.Width / videoFormat.SubSampleX), (imgFormat.Height / videoFormat.SubSampleY), imgFormat.PixelFormat, FrameBuffer, ".\\Snapshot.bmp\0");
                }
                // Reached only when every step above succeeded; the error path leaves the handle
                // open.
                api.CameraClose(hCamera);

                Console.WriteLine("\n\n Application complete. Type <ESC> to quit");
                Console.WriteLine(" Everything have been successful.....HAVE A NICE DAY");
                do
                {
                    // Polling KeyAvailable keeps ReadKey from blocking; key starts as the default
                    // value, so only an actual Escape press ends the loop.
                    if (Console.KeyAvailable)
                    {
                        key = Console.ReadKey(true);
                    }
                } while (key.Key != ConsoleKey.Escape);
            }

            catch (Exception e)
            {
                // The API's last error code decides the message; LUCAMERR_SUCCESS means the
                // exception did not come from a failed camera call, so its own message is shown
                // instead.
                lastError = (int)api.LastError();
                if (lastError == (int)dll.LucamReturnCodes.LUCAMERR_SUCCESS)
                {
                    Console.WriteLine("{0} Exception Caught.\n\n", e.Message);
                }
                // Open failures and an unknown camera index get specific messages; any other
                // nonzero code prints the API's own error text.
                switch (lastError)
                {
                    case (int)dll.LucamReturnCodes.LUCAMERR_LUCAMOPEN:
                        Console.WriteLine("Error[{0}]: Failed to open camera handle. Exiting Application.", lastError);
                        break;

                    case (int)dll.LucamReturnCodes.LUCAMERR_NOTAVAILABLE:
                        Console.WriteLine("Error[{0}]: Could not find the camera index # supplied", lastError);
                        break;

                    case (int)dll.LucamReturnCodes.LUCAMERR_SUCCESS:
                        break;

                    default:
                        Console.WriteLine(" Got and API error: [" + lastError + "] and the error string is \n<<" + api.LastErrorString() + ">>");
                        break;
                }
                Console.WriteLine("\n\n Application Error. Type <ESC> to quit");
                // Same Escape wait as on success, so the console stays open to show the error.
                do
                {
                    if (Console.KeyAvailable)
                    {
                        key = Console.ReadKey(true);
                    }
                } while (key.Key != ConsoleKey.Escape);
            }
        }
    }
}
