using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace MK_N.Tests
{
    /// <summary>
    /// A serial line for a test: socat links a pair of pseudo-terminals in a temporary folder.
    /// Pc is the open PC end; Far names the MK's end.
    /// </summary>
    public sealed class SerialLine : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("mklib").FullName;
        public readonly SerialPort Pc;
        public string Far => Path.Combine(Dir, "mk");
        private readonly Process socat;

        public SerialLine()
        {
            string pc = Path.Combine(Dir, "pc");
            // raw,echo=0 passes the bytes unchanged and echoes nothing back to the sender.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={pc} pty,raw,echo=0,link={Far}");
            // socat creates the links after it starts. This waits at most 5 s for both.
            SpinWait.SpinUntil(() => File.Exists(pc) && File.Exists(Far), 5000);
            Pc = new SerialPort(pc);
            Pc.Open();
        }

        /// <summary>
        /// Starts the MK stand-in on the far end, on a thread
        /// </summary>
        public MKDevice.MKDevice StartDevice()
        {
            MKDevice.MKDevice device = new MKDevice.MKDevice(Far, Path.Combine(Dir, "image.bin"));
            // A background thread, so a device blocked in Read does not keep the test run alive.
            new Thread(device.Run) { IsBackground = true }.Start();
            return device;
        }

        public void Dispose()
        {
            // The links live in Dir, so the folder is deleted only after the port is closed and
            // socat has exited.
            Pc.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
