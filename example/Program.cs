// MKLib's example: sends a command to the MK and reads its answer, or updates the MK's firmware.
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using MK_N;

class Program
{
    /// <summary>
    /// Static so that the loader thread's lambda can pass it by ref to MKLib.Loader while Load
    /// polls it on the main thread.
    /// </summary>
    static byte percentOfLoaded;

    static void Main(string[] args)
    {
        // A port and a command are required; load takes exactly a file and a dealer id, so the
        // argument reads below stay in range.
        if (args.Length < 2 || (args[1] == "load" && args.Length != 4))
        {
            Console.WriteLine("usage: Example <port> <COMMAND> [byte ...]");
            Console.WriteLine("       Example <port> load <file> <dealerId>");
            return;
        }
        SerialPort port = new SerialPort(args[0]);
        port.Open();
        if (args[1] == "load")
        {
            Load(port, args[2], ulong.Parse(args[3]));
        }
        else
        {
            // The command is parsed by enum name and each further argument as one decimal byte; a
            // bad name or a value over 255 throws, and no extra arguments give an empty array.
            Send(port, Enum.Parse<MKLib.Cmd>(args[1]), args.Skip(2).Select(byte.Parse).ToArray());
        }
        port.Close();
    }

    static void Send(SerialPort port, MKLib.Cmd cmd, byte[] cmdData)
    {
        if (MKLib.SendCommand(ref port, cmd, cmdData) != 0)
        {
            Console.WriteLine(cmd + " is not supported");
            return;
        }
        Thread.Sleep(200);
        byte[] data = new byte[30];
        if (MKLib.GetAnswer(ref port, ref data))
        {
            Console.WriteLine((MKLib.MsgType)data[0] + " " + (MKLib.Resp)data[1]);
        }
        else
        {
            Console.WriteLine("no answer");
        }
    }

    static void Load(SerialPort port, string file, ulong dealerId)
    {
        MKLib.Result result = MKLib.Result.ERROR;
        // Loader blocks, so it runs on its own thread; result is read only after Join reports that
        // thread finished.
        Thread loader = new Thread(() => result = MKLib.Loader(ref port, file, dealerId, ref percentOfLoaded));
        loader.Start();
        byte shown = 0;
        for (bool done = false; !done;)
        {
            // Waits up to 50 ms per pass; the check below still runs after the final Join, so the
            // last percentage is printed.
            done = loader.Join(50);
            if (percentOfLoaded != shown)
            {
                shown = percentOfLoaded;
                Console.WriteLine(shown + "%");
            }
        }
        Console.WriteLine(result == MKLib.Result.OK ? "OK" : "ERROR: " + MKLib.lastError);
    }
}
