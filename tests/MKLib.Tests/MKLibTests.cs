using System.IO;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace MK_N.Tests
{
    public class SendCommandTests
    {
        [Fact]
        public void WritesTheFramesOfSupportedCommandsOnly()
        {
            using SerialLine line = new SerialLine();
            using SerialPort far = new SerialPort(line.Far) { Encoding = Encoding.Latin1 };
            far.Open();
            SerialPort port = line.Pc;

            Assert.Equal(0, MKLib.SendCommand(ref port, MKLib.Cmd.RESTART, null));
            Assert.Equal(0, MKLib.SendCommand(ref port, MKLib.Cmd.SET_DEALER, new byte[] { 0, 1, 0xE2, 0x40 }));
            Assert.Equal(0, MKLib.SendCommand(ref port, MKLib.Cmd.LCD_DATA, new byte[] { 7, 9 }));
            // A refused command returns 1 and writes nothing, as the expected bytes hold only
            // three frames.
            Assert.Equal(1, MKLib.SendCommand(ref port, MKLib.Cmd.SET_TMPR_INSIDE, new byte[] { 20 }));
            // Lets the bytes cross the pseudo-terminal pair before ReadExisting takes what has
            // arrived.
            Thread.Sleep(300);

            // Each frame is F4, address 02, a length counting type, command and payload, type 01,
            // command, payload, then the sum of all earlier bytes XOR FF: for RESTART
            // F4+02+02+01+01 = FA gives 05. SET_DEALER's 00 01 E2 40 is 123456, high byte first.
            byte[] expected =
            {
                0xF4, 0x02, 0x02, 0x01, 0x01, 0x05,
                0xF4, 0x02, 0x06, 0x01, 0x03, 0x00, 0x01, 0xE2, 0x40, 0xDC,
                0xF4, 0x02, 0x04, 0x01, 0x1E, 0x07, 0x09, 0xD6,
            };
            Assert.Equal(expected, Encoding.Latin1.GetBytes(far.ReadExisting()));
        }
    }

    public class GetAnswerTests
    {
        [Fact]
        public void ReadsTheAckOfACommand()
        {
            using SerialLine line = new SerialLine();
            line.StartDevice();
            SerialPort port = line.Pc;
            byte[] data = new byte[30];

            MKLib.SendCommand(ref port, MKLib.Cmd.CLEAR_ALL, null);
            Thread.Sleep(200);

            Assert.True(MKLib.GetAnswer(ref port, ref data));
            Assert.Equal((byte)MKLib.MsgType.RESPONSE, data[0]);
            Assert.Equal((byte)MKLib.Resp.ACK, data[1]);
        }

        [Fact]
        public void RefusesAFrameWithAWrongChecksum()
        {
            using SerialLine line = new SerialLine();
            using SerialPort far = new SerialPort(line.Far);
            far.Open();
            SerialPort port = line.Pc;
            byte[] data = new byte[30];

            // The correct checksum would be (F4+01+02+03+01) XOR FF = 04; this frame ends in 05.
            far.Write(new byte[] { 0xF4, 0x01, 0x02, 0x03, 0x01, 0x05 }, 0, 6);
            Thread.Sleep(200);

            // Shows all six bytes arrived, so the false result comes from the checksum and not
            // from an empty buffer.
            Assert.Equal(6, port.BytesToRead);
            Assert.False(MKLib.GetAnswer(ref port, ref data));
        }
    }

    public class LoaderTests
    {
        private static string Encrypt(SerialLine line, byte[] plain)
        {
            string file = Path.Combine(line.Dir, "firmware.enc");
            using DES des = DES.Create();
            des.Key = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
            File.WriteAllBytes(file, des.EncryptCbc(plain, new byte[8]));
            return file;
        }

        [Fact]
        public void LoadsTheImagePageByPageThenSetsTheDealer()
        {
            using SerialLine line = new SerialLine();
            MKDevice.MKDevice device = line.StartDevice();
            byte[] plain = new byte[700];
            new System.Random(7).NextBytes(plain);
            string file = Encrypt(line, plain);
            SerialPort port = line.Pc;
            byte percent = 0;

            Assert.Equal(MKLib.Result.OK, MKLib.Loader(ref port, file, 123456, ref percent));
            Assert.Equal(100, percent);
            Assert.Equal(plain, File.ReadAllBytes(Path.Combine(line.Dir, "image.bin")));
            Assert.Equal(123456UL, device.DealerId);
        }

        [Fact]
        public void MissingFileIsAnError()
        {
            // This port is never opened; the test expects the missing file to be reported, with
            // its name in lastError.
            SerialPort port = new SerialPort();
            byte percent = 0;

            Assert.Equal(MKLib.Result.ERROR, MKLib.Loader(ref port, "missing.enc", 1, ref percent));
            Assert.Contains("missing.enc", MKLib.lastError);
        }

        [Fact]
        public void ImageLargerThanTheFlashIsRefused()
        {
            using SerialLine line = new SerialLine();
            line.StartDevice();
            string file = Encrypt(line, new byte[33 * 1024]);
            SerialPort port = line.Pc;
            byte percent = 0;

            Assert.Equal(MKLib.Result.ERROR, MKLib.Loader(ref port, file, 1, ref percent));
            Assert.Equal("Размер файла превышает допустимое значение", MKLib.lastError);
        }
    }

    public class CRC16Tests
    {
        [Fact]
        public void GivesTheXmodemCheckValueWhenTwoZeroBytesFollow()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789\0\0");

            // Over the nine digits alone the expected value is 0xBEEF, which exceeds
            // short.MaxValue and needs the unchecked cast; with the two zero bytes included the
            // expected value is 0x31C3.
            Assert.Equal(unchecked((short)0xBEEF), MKLib.CRC16(check, 9));
            Assert.Equal(0x31C3, MKLib.CRC16(check, 11));
        }
    }
}
