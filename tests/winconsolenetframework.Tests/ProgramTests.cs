/*
 * Each test types a camera index into the program through the util-linux script command and reads
 * back the typescript it records. Run returns that text once the program has ended on ESC. Bitmap
 * then checks the BMP files the program left in the test's directory, so Run must come first. The
 * facts compare the video frame with the snapshot, check that a 16-bit camera keeps its size, and
 * check that bad entries write no image.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace winconsolenetframework.Tests
{
    // Each test starts the built program under mono in a terminal, as its users do, in a directory of its own.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Finds the program by swapping the test project's path for the program's and net10.0 for
        /// net48 in this output path, so both must build under the same layout.
        /// </summary>
        private static readonly string Program = AppContext.BaseDirectory
            .Replace("tests/winconsolenetframework.Tests", "src/winconsolenet/winconsolenetframework")
            .Replace("net10.0", "net48") + "winconsolenetframework.exe";
        /// <summary>
        /// xUnit makes a new instance for each test, so each run gets a fresh directory, and
        /// Dispose removes it with its contents.
        /// </summary>
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        // Types the entry, sends ESC once the program asks for it, and gives what the terminal showed.
        private string Run(string entry)
        {
            string log = Path.Combine(directory, "typescript");
            File.WriteAllText(log, "");
            // The -q flag hides script's banners, -e returns the program's exit code, -f flushes
            // the log on every write so it can be polled while the program runs, and -c runs the
            // quoted command.
            ProcessStartInfo start = new ProcessStartInfo("script", $"-qefc \"mono '{Program}'\" {log}") { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["TERM"] = "xterm";
            using Process process = Process.Start(start);
            process.StandardInput.AutoFlush = true;
            // A terminal sends Enter as a carriage return.
            process.StandardInput.Write(entry + "\r");
            // Polls every 100 ms, at most 600 times, which is about a minute. ESC is sent whether
            // or not the prompt appeared.
            for (int i = 0; i < 600 && !File.ReadAllText(log).Contains("Type <ESC> to quit"); i++)
            {
                Thread.Sleep(100);
            }
            process.StandardInput.Write("\u001b");
            Assert.True(process.WaitForExit(10000), "It did not end on ESC: " + File.ReadAllText(log));
            return File.ReadAllText(log);
        }

        // Checks that the file is a 24-bit BMP of that size and not flat, and gives its mean level.
        private double Bitmap(string name, int width, int height)
        {
            byte[] file = File.ReadAllBytes(Path.Combine(directory, name));
            Assert.Equal("BM", Encoding.ASCII.GetString(file, 0, 2));
            // The BMP header holds the width at byte 18, the height at 22 and the bits per pixel
            // at 28. The pixel data's offset is at byte 10.
            Assert.Equal((width, height, 24), (BitConverter.ToInt32(file, 18), BitConverter.ToInt32(file, 22), (int)BitConverter.ToInt16(file, 28)));
            byte[] pixels = file.Skip(BitConverter.ToInt32(file, 10)).ToArray();
            // The row padding bytes are counted here too.
            Assert.True(pixels.Distinct().Count() > 50, name + " is flat");
            return pixels.Average(level => (double)level);
        }

        [Fact]
        public void Camera390IsSubsampledAndTheSnapshotIsBrighter()
        {
            string output = Run("1");
            Assert.Contains("Found 2 cameras", output);
            Assert.Contains("Application complete", output);
            // The stub's camera 390 has a 3008 x 2000 sensor, so 1496 x 1000 is close to half of
            // it.
            double video = Bitmap("Videoframe.bmp", 1496, 1000);
            Assert.True(Bitmap("Snapshot.bmp", 1496, 1000) > video);
        }

        [Fact]
        public void SixteenBitCameraKeepsItsFullFormat()
        {
            Assert.Contains("Application complete", Run("2"));
            Bitmap("Videoframe.bmp", 1280, 1024);
            Bitmap("Snapshot.bmp", 1280, 1024);
        }

        [Theory]
        [InlineData("abc", "Input string was not in a correct format. Exception Caught.")]
        [InlineData("9", "Could not find the camera index # supplied")]
        public void ABadEntryIsReported(string entry, string message)
        {
            string output = Run(entry);
            Assert.Contains(message, output);
            Assert.Contains("Application Error", output);
            // A rejected entry must stop the program before it saves any image.
            Assert.Empty(Directory.GetFiles(directory, "*.bmp"));
        }
    }
}
