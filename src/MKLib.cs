/*
 * Talks to a device over a serial port using short checksummed frames and can reflash that device
 * with a firmware file. SendCommand builds and writes a command frame, and GetAnswer reads and
 * checks the reply frame. Loader decrypts the firmware file with Decrypt and triggers the device's
 * bootloader with an UPDATE_VERSION command. It then streams 256-byte pages, each with a CRC16
 * trailer, and finally writes the dealer ID with a retried SET_DEALER command. Failures are
 * reported by storing a message in the shared static lastError and returning an error value, not
 * by letting exceptions escape.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.IO.Ports;
using System.Collections;
using System.Threading;

namespace MK_N
{
    /// <summary>
    /// Stateless apart from the static fields lastError and pageCntr, which every caller shares.
    /// </summary>
    public class MKLib
    {
        /// <summary>
        /// Replies are accepted by GetAnswer only when byte 1 of the frame equals this value.
        /// </summary>
        private const byte PC_ADDR = 0x01;
        /// <summary>
        /// Written into byte 1 of every frame that SendCommand builds.
        /// </summary>
        private const byte MK_ADDR = 0x02;

        /// <summary>
        /// Команды
        /// </summary>
        #region =============== Команды =========================

        public enum MsgType : int
        {
            COMMAND = 0x1,
            REQUEST = 0x2,
            RESPONSE = 0x3
        }

        /// <summary>
        /// Command codes, written into byte 4 of the frame. SendCommand can build only RESTART,
        /// UPDATE_VERSION, CLEAR_ALL, CLEAR_REPORTS, CLEAR_CAR_SETTINGS, SET_DEALER and LCD_DATA;
        /// any other code returns 1 and nothing is written.
        /// </summary>
        public enum Cmd : int
        {
            RESTART = 0x1,
            UPDATE_VERSION = 0x2,
            SET_DEALER = 0x3,
            SET_TMPR_INSIDE = 0x4,
            CLEAR_ALL = 0x5,
            CLEAR_REPORTS = 0x6,
            CLEAR_CAR_SETTINGS = 0x7,
            SET_MK_SETTINGS = 0x14,
            SET_CAR_SETTINGS = 0x15,
            SET_SERVICE = 0x16,
            SET_DATE_TIME = 0x17,
            LCD_DATA = 0x1E,
            DEBUG_START = 0x32,
            DEBUG_STOP = 0x33,
        };

        public enum Requ : int
        {
            DEALER = 0x1,
            VERSION = 0x2,
            LCD_STATUS = 0x4,
        };

        /// <summary>
        /// Codes that arrive in byte 1 of the payload returned by GetAnswer; Loader treats
        /// MsgType.RESPONSE followed by ACK as success.
        /// </summary>
        public enum Resp : int
        {
            /// <summary>
            /// Ответ на команду
            /// </summary>
            ACK = 0x1,
            /// <summary>
            /// Ответ на запрос dealer
            /// </summary>
            DEALER = 0x2,
            /// <summary>
            /// ответ на запрос версии
            /// </summary>
            VERSION = 0x3,
            REPORT = 0x4,
            LCD_STATUS = 0x5,
            /// <summary>
            /// запрос общих параметров
            /// </summary>
            MK_SETTINGS = 0x0A,
            /// <summary>
            /// запрос параметров авто
            /// </summary>
            CAR_SETTINGS = 0x0b,
            /// <summary>
            /// запрос сервисовки
            /// </summary>
            SERVICE = 0x0c,
            /// <summary>
            /// заголовок рапорта
            /// </summary>
            REPORT_TITLE = 0x0d,
            /// <summary>
            /// запрос текущего времени
            /// </summary>
            DATE_TIME = 0x0e,
            CURRENT_STATE = 0x0f,
        };
        #endregion
        /// <summary>
        /// Результат
        /// </summary>
        public enum Result : int
        {
            OK = 0,
            ERROR = 1
        }

        /// <summary>
        /// Статусы
        /// </summary>
        private enum State : int
        {
            START = 0x00,
            SEND_PAGEDATA = 0x01,
            SET_DEALER = 0x02,
        }


        /// <summary>
        /// Holds the message of the last exception caught by Decrypt or Loader; it is not cleared
        /// on success, so read it only after an ERROR or null result.
        /// </summary>
        public static string lastError = "";




        #region Loader Update

        static string BC_BOOT_SEQUENCE = "@&$";

        /// <summary>
        /// Single reply bytes from the bootloader, compared by numeric value against bytes read
        /// from the port: ACK accepts a size or page, ERR and PER reject a page, OK confirms the
        /// whole image.
        /// </summary>
        static char BR_ACK = 'Y';
        static char BR_ERR = 'E';
        static char BR_PER = 'P';
        static char BR_OK = 'R';

        /// <summary>
        /// Static and never reset in this class, so it counts acknowledged pages across all Loader
        /// calls.
        /// </summary>
        static int pageCntr = 0;
        #region code
        /// <summary>
        /// Reads the whole file through a DES decryptor one byte at a time into a list, then copies
        /// the list to an array; returns null and sets lastError if opening or decrypting throws.
        /// </summary>
        private static byte[] Decrypt(string filePath)
        {
            // placeholder key and IV
            byte[] byKey = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
            byte[] bIV = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            FileStream fileIn = null;
            CryptoStream desDecrypt = null;
            try
            {
                fileIn = new FileStream(filePath, FileMode.Open, FileAccess.Read); // бинарный файл ввода
                // With the default settings of the DES provider, the decryptor also strips
                // padding, so the returned array can be shorter than the file.
                DES des = new DESCryptoServiceProvider();
                desDecrypt = new CryptoStream(fileIn, des.CreateDecryptor(byKey, bIV), CryptoStreamMode.Read);

                ArrayList tmpData = new ArrayList();
                int value;
                while (true)
                {
                    value = desDecrypt.ReadByte();
                    // ReadByte returns -1 only at the end of the decrypted stream, so the loop
                    // collects every plaintext byte.
                    if (value == -1)
                    {
                        break;
                    }
                    else
                    {
                        tmpData.Add((byte)value);
                    }
                }

                byte[] data = new byte[tmpData.Count];
                tmpData.CopyTo(data);

                fileIn.Close();
                desDecrypt.Close();

                return data;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                if (fileIn != null)
                {
                    fileIn.Close();
                }
                if (desDecrypt != null)
                {
                    desDecrypt.Close();
                }
                return null;
            }
        }

        /// <summary>
        /// Computes a 16-bit CRC with polynomial 0x1021 and initial value 0 over the first len
        /// bytes. For each byte, the inner loop derives a term from the current high byte, and then
        /// crc becomes term ^ (crc &lt;&lt; 8) ^ byte. Because the high byte starts at zero, {0x01,
        /// 0x02} gives 0x0001 and then 0x0102.
        /// </summary>
        public static Int16 CRC16(byte[] buf, Int64 len)
        {
            Int64 i;
            Int64 tmp;
            Int16 crc = 0;
            for (Int64 j = 0; j < len; j++)
            {
                i = 0;
                // Only bits 15..8 of crc matter here; the mask also drops the sign extension when
                // crc is negative.
                tmp = crc & 0xFF00;
                for (byte k = 0; k < 8; k++)
                {
                    if (((tmp ^ i) & 0x8000) != 0)
                    {
                        i = (i << 1) ^ 0x1021;
                    }
                    else
                    {
                        i = i << 1;
                    }
                    tmp = tmp << 1;
                }
                // The cast keeps the low 16 bits, dropping whatever the shift pushed above them.
                crc = (Int16)(i ^ (crc << 8) ^ buf[j]);
            }
            return crc;
        }
        #endregion
        #region method
        /// <summary>
        /// Adds the bytes modulo 256 and inverts the sum. For a RESTART frame, F4 02 02 01 01 sums
        /// to 0xFA, so the checksum is 0x05.
        /// </summary>
        private static byte CalcCRC(byte[] buff, int len)
        {
            byte crc = 0;
            for (int i = 0; i < len; i++)
            {
                crc += buff[i];
            }
            return (byte)(crc ^ 0xff);
        }
        /// <summary>
        /// Frame layout: preamble, destination, length, message type, command, payload, checksum.
        /// The length byte counts the type, command and payload bytes, so the frame sent is length
        /// + 4 bytes, for example 6 for RESTART and 10 for SET_DEALER. cmdData must hold 4 bytes
        /// for SET_DEALER and 2 for LCD_DATA; for the other accepted commands it is ignored.
        /// </summary>
        public static int SendCommand(ref SerialPort port, Cmd command, byte[] cmdData)
        {
            byte[] data = new byte[30];

            data[0] = 0xF4;     //преамбула
            data[1] = MK_ADDR;     //адрес получателя
            data[2] = 2;     //длина: тип сообщения и команда
            data[3] = (byte)MsgType.COMMAND;  //тип сообщения
            data[4] = (byte)command;

            switch (command)
            {
                case Cmd.RESTART:
                case Cmd.UPDATE_VERSION:
                case Cmd.CLEAR_ALL:
                case Cmd.CLEAR_REPORTS:
                case Cmd.CLEAR_CAR_SETTINGS:
                    data[5] = CalcCRC(data, 5);
                    break;
                case Cmd.SET_DEALER:
                    // Four payload bytes are added, giving a length of 6, and the checksum covers
                    // the nine bytes before it.
                    data[2] += 4;
                    data[5] = cmdData[0];
                    data[6] = cmdData[1];
                    data[7] = cmdData[2];
                    data[8] = cmdData[3];
                    data[9] = CalcCRC(data, 9);
                    break;

                case Cmd.LCD_DATA:
                    data[2] += 2;
                    data[5] = cmdData[0];
                    data[6] = cmdData[1];
                    data[7] = CalcCRC(data, 7);
                    break;
                default:
                    return 1;
            }
            // Leftover input is discarded first, so GetAnswer sees only the reply to this frame.
            port.ReadExisting();
            port.Write(data, 0, data[2] + 4);
            return 0;
        }
        /// <summary>
        /// Waits for nothing itself: it returns false unless at least 5 bytes are already buffered.
        /// When they are, it sleeps 200 ms so the rest of the frame can arrive and reads
        /// everything.
        /// </summary>
        public static bool GetAnswer(ref SerialPort serialPort, ref byte[] data)
        {
            if (serialPort.BytesToRead >= 5)
            {
                Thread.Sleep(200);
                byte[] Rdata = new byte[serialPort.BytesToRead];
                serialPort.Read(Rdata, 0, serialPort.BytesToRead);

                if (Rdata[0] == 0xF4)
                {
                    if (Rdata[1] == PC_ADDR)
                    {
                        // Accepts the frame only when it holds exactly one frame, meaning the
                        // length byte plus 4 equals the number of bytes read.
                        if (Rdata[2] == (Rdata.Length - 4))
                        {
                            int i;
                            byte calcCrc = 0;
                            for (i = 0; i < (Rdata.Length - 1); i++)
                            {
                                calcCrc = (byte)(calcCrc + Rdata[i]);
                            }
                            calcCrc = (byte)(calcCrc ^ 0xFF);
                            // After the loop, i indexes the last byte, which is the received
                            // checksum.
                            if (calcCrc == Rdata[i])
                            {
                                // Copies from the message type onward, so data[0] is the type and
                                // data[1] the code. data must be at least as long as the length
                                // byte.
                                Array.Copy(Rdata, 3, data, 0, Rdata[2]);
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the whole reflash. START handshakes with the bootloader and sends the image size,
        /// SEND_PAGEDATA loops until every page is acknowledged, and SET_DEALER stores DealerID.
        /// Every failure throws inside the try block and becomes lastError plus Result.ERROR.
        /// percentOfLoaded is written through the ref as pages are sent.
        /// </summary>
        public static Result Loader(ref SerialPort serialPort, string filePath, ulong DealerID, ref byte percentOfLoaded)
        {
            byte[] newMK = Decrypt(filePath);
            if (newMK == null)
            {
                return Result.ERROR;
            }

            ulong key = 3988292384;
            State state = State.START;
            byte[] data = new byte[100];
            int i = 0;
            int j = 0;
            int cntr = 0;
            try
            {
                percentOfLoaded = 0;

                // Only the command is sent here; any reply is discarded by the ReadExisting in
                // START.
                MKLib.SendCommand(ref serialPort, Cmd.UPDATE_VERSION, data);
                Thread.Sleep(1500);

                while (true)
                {
                    switch (state)
                    {
                        case State.START:
                            // Polls every 100 ms for up to 50 tries, about 5 seconds, for the
                            // bootloader's first byte. An early break leaves cntr below 50, so
                            // only a real timeout throws.
                            do
                            {
                                Thread.Sleep(100);
                                if (serialPort.BytesToRead > 0)
                                {
                                    break;
                                }
                            } while (++cntr < 50);
                            if (cntr == 50)
                            {
                                throw (new Exception(@"Превышен таймаут ожидания отклика от МК"));
                            }
                            // The first byte must be 0x24, otherwise the device is not in its
                            // bootloader.
                            if (serialPort.ReadChar() != 0x24)
                            {
                                throw new Exception(@"Нет запроса загрузчика");
                            }

                            serialPort.ReadExisting();

                            serialPort.Write(BC_BOOT_SEQUENCE);
                            // The image length is sent little-endian; for example, 1000 bytes go
                            // out as E8 03 00 00.
                            data[0] = (byte)(newMK.Length);
                            data[1] = (byte)(newMK.Length >> 8);
                            data[2] = (byte)(newMK.Length >> 16);
                            data[3] = (byte)(newMK.Length >> 24);
                            serialPort.Write(data, 0, 4);

                            Thread.Sleep(200);
                            // Any byte other than ACK is treated as the device refusing the size.
                            if (serialPort.Read(data, 0, 1) == 1)
                            {
                                if (data[0] == BR_ACK)
                                {
                                    state = State.SEND_PAGEDATA;
                                    break;
                                }
                                else
                                {
                                    throw (new Exception(@"Размер файла превышает допустимое значение"));
                                }
                            }
                            else
                            {
                                throw (new Exception(@"Ошибка чтения COM-порта"));
                            }
                        case State.SEND_PAGEDATA:
                            cntr = 0;
                            // i is the offset of the next page. Each pass through this case sends
                            // one page, and ACK breaks out so that the while loop comes back here.
                            if (i < newMK.Length)
                            {
                                j = newMK.Length - i;
                                // Pages are 256 bytes except the last; for 1000 bytes they are
                                // 256, 256, 256 and 232.
                                if (j > 256)
                                {
                                    j = 256;
                                }
                                byte[] buff = new byte[256];
                                Array.Copy(newMK, i, buff, 0, j);

                                // Every page after the first is XORed with the bytes of key, taken
                                // low byte first and repeating every 4 bytes. The first page is
                                // sent unchanged.
                                if (i != 0)
                                {
                                    for (int k = 0; k < j; k++)
                                    {
                                        buff[k] = (byte)(buff[k] ^ (key >> (8 * (k % 4))));
                                    }
                                }

                                // The CRC covers the bytes as transmitted, after the XOR, and is
                                // sent low byte first right after the page.
                                Int16 crc = CRC16(buff, j);

                                serialPort.ReadExisting();
                                serialPort.Write(buff, 0, j);
                                data[0] = (byte)(crc & 0xFF);
                                data[1] = (byte)((crc >> 8) & 0xFF);
                                serialPort.Write(data, 0, 2);

                                i = i + 256;
                                // For a 1000-byte image the progress goes 25, 51, 76 and then 100,
                                // because Math.Min caps the final offset of 1024.
                                percentOfLoaded = (byte)((Math.Min(i, newMK.Length) * 100) / newMK.Length);
                                // Allows up to 100 polls of 20 ms, about 2 seconds, for the page
                                // reply.
                                do
                                {
                                    Thread.Sleep(20);
                                    if (serialPort.BytesToRead > 0)
                                    {
                                        break;
                                    }
                                } while (++cntr < 100);
                                if (cntr == 100)
                                {
                                    throw new Exception(@"Превышен таймаут ожидания отклика о прошитой странице");
                                }

                                if (serialPort.Read(data, 0, 1) == 1)
                                {
                                    if (cntr == 100)
                                    {
                                        throw new Exception(@"Превышен таймаут ожидания");
                                    }
                                    if (data[0] == BR_ERR)
                                    {
                                        throw new Exception(@"Ошибка CRC");
                                    }
                                    else if (data[0] == BR_PER)
                                    {
                                        throw new Exception(@"Страница " + (i / 256) + "загрузилась с ошибками");
                                    }
                                    else if (data[0] == BR_ACK)
                                    {
                                        pageCntr++;
                                        break;
                                    }
                                    else
                                    {
                                        throw (new Exception(@"Неизвестная ошибка"));
                                    }
                                }
                                else
                                {
                                    throw (new Exception(@"Ошибка чтения COM-порта"));
                                }
                            }
                            else
                            {
                                // Only a byte already in the buffer is checked here; if OK is not
                                // already waiting, the method fails at once.
                                percentOfLoaded = 100;
                                if (serialPort.BytesToRead > 0)
                                {
                                    if ((serialPort.Read(data, 0, 1) == 1) && (data[0] == BR_OK))
                                    {
                                        state = State.SET_DEALER;
                                        // Gives the restarted firmware time before it is sent
                                        // commands.
                                        Thread.Sleep(2000);
                                        break;
                                    }
                                }
                                throw new Exception(@"Не принят ответ об успешном перепрограммировании");
                            }
                        case State.SET_DEALER:
                            // Up to 10 attempts. The ID is rebuilt on each attempt because
                            // GetAnswer overwrites data with the reply.
                            for (int n = 0; n < 10; n++)
                            {
                                // Only the low 32 bits of DealerID are sent, high byte first;
                                // 0x12345678 goes out as 12 34 56 78.
                                data[0] = (byte)(DealerID >> 24);
                                data[1] = (byte)(DealerID >> 16);
                                data[2] = (byte)(DealerID >> 8);
                                data[3] = (byte)DealerID;

                                SendCommand(ref serialPort, Cmd.SET_DEALER, data);

                                Thread.Sleep(200);
                                if (GetAnswer(ref serialPort, ref data))
                                {
                                    // Success requires a RESPONSE frame carrying ACK; any other
                                    // reply just leads to another attempt.
                                    if ((data[0] == (byte)MsgType.RESPONSE) && (data[1] == (byte)Resp.ACK))
                                    {
                                        return Result.OK;
                                    }
                                }
                            }
                            throw (new Exception(@"Не удалось установить дилера"));
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown by the serial port, including read timeouts, end here as well.
                lastError = e.Message;
                return Result.ERROR;
            }
        }
        #endregion
        #endregion    
    }
}
