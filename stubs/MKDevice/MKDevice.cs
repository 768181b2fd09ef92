// Stand-in for the MK controller, a device these machines lack: it plays the MK and its
// bootloader on the far end of a serial line, as MKLib expects them. It is not the MK's firmware.
using System;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace MKDevice
{
    public class MKDevice
    {
        private enum Cmd : byte
        {
            RESTART = 0x1,
            UPDATE_VERSION = 0x2,
            SET_DEALER = 0x3,
            CLEAR_ALL = 0x5,
            CLEAR_REPORTS = 0x6,
            CLEAR_CAR_SETTINGS = 0x7,
            LCD_DATA = 0x1E,
        }

        private const int FLASH_SIZE = 32 * 1024;
        private const uint PAGE_KEY = 0xEDB88320;

        private readonly SerialPort port;
        private readonly string imagePath;

        public ulong DealerId { get; private set; }

        public MKDevice(string portName, string imagePath)
        {
            port = new SerialPort(portName);
            port.Open();
            this.imagePath = imagePath;
        }

        /// <summary>
        /// Answers command frames until the line is closed
        /// </summary>
        public void Run()
        {
            try
            {
                while (true)
                {
                    Answer(ReadFrame());
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException)
            {
            }
        }

        private byte[] Read(int count)
        {
            byte[] buf = new byte[count];
            for (int n = 0; n < count;)
            {
                n += port.Read(buf, n, count - n);
            }
            return buf;
        }

        private static byte Sum(byte[] buf, int len)
        {
            byte sum = 0;
            for (int i = 0; i < len; i++)
            {
                sum += buf[i];
            }
            return sum;
        }

        /// <summary>
        /// F4, address, length, type, cmd, payload, checksum: the frame without F4; null when the address or checksum is wrong
        /// </summary>
        private byte[] ReadFrame()
        {
            while (port.ReadByte() != 0xF4)
            {
            }
            byte[] head = Read(2);
            byte[] frame = new byte[head[1] + 4];
            frame[0] = 0xF4;
            head.CopyTo(frame, 1);
            Read(head[1] + 1).CopyTo(frame, 3);
            bool good = frame[1] == 0x02 && (Sum(frame, frame.Length - 1) ^ 0xFF) == frame[frame.Length - 1];
            return good ? frame : null;
        }

        private void Answer(byte[] frame)
        {
            if (frame == null || frame[3] != 0x01)
            {
                return;
            }
            Cmd cmd = (Cmd)frame[4];
            switch (cmd)
            {
                case Cmd.UPDATE_VERSION:
                    Boot();
                    return;
                case Cmd.SET_DEALER:
                    DealerId = (ulong)frame[5] << 24 | (ulong)frame[6] << 16 | (ulong)frame[7] << 8 | frame[8];
                    Console.WriteLine("SET_DEALER " + DealerId);
                    break;
                case Cmd.LCD_DATA:
                    Console.WriteLine("LCD_DATA " + frame[5] + " " + frame[6]);
                    break;
                default:
                    if (!Enum.IsDefined(cmd))
                    {
                        return;
                    }
                    Console.WriteLine(cmd);
                    break;
            }
            byte[] ack = { 0xF4, 0x01, 0x02, 0x03, 0x01, 0 };
            ack[5] = (byte)(Sum(ack, 5) ^ 0xFF);
            port.Write(ack, 0, ack.Length);
        }

        /// <summary>
        /// The bootloader: '$', then "@&$" and the length, then pages of 256 bytes, each with its CRC16
        /// </summary>
        private void Boot()
        {
            Console.WriteLine("UPDATE_VERSION: bootloader waits");
            port.Write("$");
            if (Encoding.ASCII.GetString(Read(3)) != "@&$")
            {
                return;
            }
            byte[] len = Read(4);
            int length = len[0] | len[1] << 8 | len[2] << 16 | len[3] << 24;
            if (length > FLASH_SIZE)
            {
                Console.WriteLine("image of " + length + " bytes does not fit the flash");
                port.Write("E");
                return;
            }
            port.Write("Y");
            byte[] image = new byte[length];
            for (int i = 0; i < length; i += 256)
            {
                int n = Math.Min(256, length - i);
                byte[] page = Read(n + 2);
                if (CRC16(page, n) != (page[n] | page[n + 1] << 8))
                {
                    Console.WriteLine("CRC error on page " + i / 256);
                    port.Write("E");
                    return;
                }
                for (int k = 0; k < n; k++)
                {
                    image[i + k] = (byte)(i == 0 ? page[k] : page[k] ^ PAGE_KEY >> (8 * (k % 4)));
                }
                port.Write(i + n < length ? "Y" : "YR");
            }
            File.WriteAllBytes(imagePath, image);
            Console.WriteLine("UPDATE_VERSION: " + length + " bytes written to " + imagePath);
        }

        /// <summary>
        /// CRC-16 bit by bit: polynomial 0x1021, start 0, the data's bits shifted in high bit first
        /// </summary>
        private static int CRC16(byte[] buf, int len)
        {
            int crc = 0;
            for (int j = 0; j < len; j++)
            {
                for (int bit = 7; bit >= 0; bit--)
                {
                    bool top = (crc & 0x8000) != 0;
                    crc = (crc << 1 | buf[j] >> bit & 1) & 0xFFFF;
                    if (top)
                    {
                        crc ^= 0x1021;
                    }
                }
            }
            return crc;
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: MKDevice <port> <file for the loaded image>");
                return;
            }
            MKDevice device = new MKDevice(args[0], args[1]);
            Console.WriteLine("MK stand-in on " + args[0]);
            device.Run();
        }
    }
}
