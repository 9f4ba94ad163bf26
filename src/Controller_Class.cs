/*
 * Builds framed command packets for a USB controller and writes them through the handles stored on
 * the instance. For two queries it also reads the reply and parses it. Every packet is 0x00, 0xA9,
 * a length byte, two fixed bytes and a command byte at index 5. The body runs to index length+1,
 * GetCheckSum's result sits at length+2 and 0x5C at length+3, and the remaining bytes stay 0xFF.
 * The write handle must be set before any call, and the read handle before either query. The two
 * queries run their exchange on a delegate worker and return after a 50 ms wait with whatever
 * result the worker has produced by then.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Windows.Forms;

namespace X360_Controller
{
    /// <summary>
    /// Builds fixed-layout command packets for the controller and sends them over the USB handles;
    /// every command but the two queries reuses one shared 65-byte output buffer, so calls must not
    /// overlap.
    /// </summary>
    class Controller_Class
    {
        /// <summary>
        /// Every send and receive passes this size. Because the terminator must land at length+3
        /// within indices 0 to 64, the largest length value that fits is 61.
        /// </summary>
        private const int reportSize = 65;
        private byte[] OUTBuffer = new byte[reportSize];
        private uint BytesWritten = 0;

        /// <summary>
        /// Must be assigned by the caller before any command, since every send passes it straight
        /// to PROTOCOL.USB.sendPacket.
        /// </summary>
        public SafeFileHandle WriteHandleToUSBDevice = null;

        /// <summary>
        /// Read only by the two query methods, each of which makes a single receivePacket call on
        /// it.
        /// </summary>
        public SafeFileHandle ReadHandleToUSBDevice = null;

        /// <summary>
        /// Holds the last reply dump written by a query worker. Because that worker can finish
        /// after its method has returned, this field may change at any later moment.
        /// </summary>
        public string TempLog = "";
        /// <summary>
        /// Sends command 0x98 with one flag byte at index 6. Length 5 makes the body span indices 1
        /// to 6, puts the checksum at 7 and the terminator at 8.
        /// </summary>
        public void setEraseFlashData(byte SE_Flag)
        {
            // Refills bytes 1 to 64 so everything past the terminator stays 0xFF. Byte 0 is set on
            // its own just below.
            for (UInt32 i = 1; i < reportSize; i++)
                OUTBuffer[i] = 0xFF;

            OUTBuffer[0] = 0x00;
            OUTBuffer[1] = 0xA9;
            OUTBuffer[2] = 0x05;
            OUTBuffer[3] = 0x01;
            OUTBuffer[4] = 0x00;
            OUTBuffer[5] = 0x98;
            // 燒錄開始(0x00)， 燒錄結束(0x01)
            OUTBuffer[6] = SE_Flag;


            // The length byte at index 2 picks both where the checksum goes and how many bytes it
            // covers, so it must be written before this line.
            OUTBuffer[OUTBuffer[2] + 2] = Convert.ToByte(GetCheckSum(OUTBuffer, OUTBuffer[2]));
            OUTBuffer[OUTBuffer[2] + 3] = 0x5C; // "\"            

            BytesWritten = PROTOCOL.USB.sendPacket(WriteHandleToUSBDevice, OUTBuffer, reportSize);
        }

        /// <summary>
        /// Sends command 0x9A with no payload. Traced: length 4, bytes 1 to 4 are 0xA9, 0x04, 0x01
        /// and 0x00, which sum to 174. The checksum is (256 − 174) mod 256 = 82 (0x52) at index 6,
        /// and 0x5C goes to index 7. The command byte at index 5 lies outside the summed range.
        /// </summary>
        public void SetBootloaderMode()
        {
            for (UInt32 i = 1; i < reportSize; i++)
                OUTBuffer[i] = 0xFF;

            OUTBuffer[0] = 0x00;
            OUTBuffer[1] = 0xA9;
            OUTBuffer[2] = 0x04;
            OUTBuffer[3] = 0x01;
            OUTBuffer[4] = 0x00;
            OUTBuffer[5] = 0x9A;

            OUTBuffer[OUTBuffer[2] + 2] = Convert.ToByte(GetCheckSum(OUTBuffer, OUTBuffer[2]));
            OUTBuffer[OUTBuffer[2] + 3] = 0x5C; // "\"

            BytesWritten = PROTOCOL.USB.sendPacket(WriteHandleToUSBDevice, OUTBuffer, reportSize);
        }

        /// <summary>
        /// Same frame as setEraseFlashData but with command 0x96. SE_Flag is written to index 6
        /// without any check.
        /// </summary>
        public void SetSendFlashDataStartOrEnd(byte SE_Flag)
        {
            for (UInt32 i = 1; i < reportSize; i++)
                OUTBuffer[i] = 0xFF;

            OUTBuffer[0] = 0x00;
            OUTBuffer[1] = 0xA9;
            OUTBuffer[2] = 0x05;
            OUTBuffer[3] = 0x01;
            OUTBuffer[4] = 0x00;
            OUTBuffer[5] = 0x96;
            OUTBuffer[6] = SE_Flag;

            OUTBuffer[OUTBuffer[2] + 2] = Convert.ToByte(GetCheckSum(OUTBuffer, OUTBuffer[2]));
            OUTBuffer[OUTBuffer[2] + 3] = 0x5C; // "\"            

            BytesWritten = PROTOCOL.USB.sendPacket(WriteHandleToUSBDevice, OUTBuffer, reportSize);
        }

        /// <summary>
        /// Sends one chunk of image data under command 0x97 and always returns an empty string. The
        /// length byte is the chunk size plus 6, bytes 6 and 7 hold the size high byte first, and
        /// the data starts at index 8, so the body ends at index size+7.
        /// </summary>
        public string SetUpdateFirmwareImageData(Byte[] Byte_Img_array)
        {
            for (UInt32 i = 1; i < reportSize; i++)
                OUTBuffer[i] = 0xFF;

            OUTBuffer[0] = 0x00;
            OUTBuffer[1] = 0xA9;
            // A chunk of at most 55 bytes keeps the terminator inside the buffer. A chunk of 56 or
            // more throws IndexOutOfRangeException before anything is sent, and an empty array
            // still sends a frame with size 0.
            OUTBuffer[2] = (byte)(Byte_Img_array.Length + 6);
            OUTBuffer[3] = 0x01;
            OUTBuffer[4] = 0x00;
            OUTBuffer[5] = 0x97;

            // For example, a 40-byte chunk writes 0x00 and 0x28 here, with a length byte of 46.
            OUTBuffer[6] = (byte)(Byte_Img_array.Length / 256);
            OUTBuffer[7] = (byte)(Byte_Img_array.Length % 256);
            for (int i = 0; i <= Byte_Img_array.Length - 1; i++)
            {
                OUTBuffer[8 + i] = Byte_Img_array[i];
            }   

            OUTBuffer[OUTBuffer[2] + 2] = Convert.ToByte(GetCheckSum(OUTBuffer, OUTBuffer[2]));
            OUTBuffer[OUTBuffer[2] + 3] = 0x5C; // "\"

            BytesWritten = PROTOCOL.USB.sendPacket(WriteHandleToUSBDevice, OUTBuffer, reportSize);
            return "";
        }

        /// <summary>
        /// Adds bytes 1 through BufferLength, skipping byte 0, and returns the amount that brings
        /// that sum up to a multiple of 256. The final modulo keeps the result in 0 to 255, so a
        /// sum already divisible by 256 yields 0 rather than 256 and Convert.ToByte accepts it.
        /// </summary>
        private int GetCheckSum(byte[] OutputBuffer, int BufferLength)
        {
            int i;
            int Check_Sum = 0;

            for (i = 1; i <= BufferLength; i++)
            {
                Check_Sum = Check_Sum + OutputBuffer[i];
            }
            
            return (0x100 - Check_Sum % 0x100) % 0x100;
        }

        /// <summary>
        /// Requests a version with command 0xA0 and Version_Flag at index 6, then joins the reply's
        /// ASCII bytes into a dotted string. Returns an empty string on timeout or when the reply
        /// fails the checks below.
        /// </summary>
        public string getFirmwareORImage_Version(byte Version_Flag)
        {
            string Return_Version = "";
            
            System.Console.WriteLine("Get FW Verson [Version_Flag]  : " + Version_Flag.ToString());
            
            Action action = () =>
            {
                byte[] receiveBuffer = new byte[reportSize];
                UInt32 BytesRead = 0;
                // The worker may outlive the 50 ms wait, so it keeps its own request and log.
                byte[] OUTBuffer = new byte[reportSize];
                string TempLog;

                for (UInt32 i = 1; i < reportSize; i++)
                    OUTBuffer[i] = 0xFF;

                OUTBuffer[0] = 0x00;
                OUTBuffer[1] = 0xA9;
                OUTBuffer[2] = 0x05;
                OUTBuffer[3] = 0x01;
                OUTBuffer[4] = 0x00;
                OUTBuffer[5] = 0xA0;
                OUTBuffer[6] = Version_Flag;
                OUTBuffer[OUTBuffer[2] + 2] = Convert.ToByte(GetCheckSum(OUTBuffer, OUTBuffer[2]));
                OUTBuffer[OUTBuffer[2] + 3] = 0x5C; // "\"

                BytesWritten = PROTOCOL.USB.sendPacket(WriteHandleToUSBDevice, OUTBuffer, reportSize);

                // The same request goes out twice, 10 ms apart, before the single read.
                System.Threading.Thread.Sleep(10);

                // Prefilling with 0xFF means any byte the read does not fill shows as 255 in the
                // log.
                for (UInt32 i = 0; i < reportSize; i++)
                    receiveBuffer[i] = 0xFF;

                BytesRead = 0;
                BytesWritten = PROTOCOL.USB.sendPacket(WriteHandleToUSBDevice, OUTBuffer, reportSize);

                PROTOCOL.USB.receivePacket(ReadHandleToUSBDevice, receiveBuffer, reportSize, ref BytesRead, true);

                if (receiveBuffer != null)
                {                    
                    TempLog = "Get FW Verson receiveBuffer[3]  : " + receiveBuffer[3] + "\r\n";
                    TempLog += "Get FW Verson receiveBuffer[4]  : " + receiveBuffer[4] + "\r\n";
                    TempLog += "Get FW Verson receiveBuffer[5]  : " + receiveBuffer[5] + " <==> " + OUTBuffer[5] + "\r\n";
                    TempLog += "Get FW Verson receiveBuffer[6]  : " + receiveBuffer[6] + " (" + Convert.ToChar(receiveBuffer[6]).ToString() + ")\r\n";
                    TempLog += "Get FW Verson receiveBuffer[7]  : " + receiveBuffer[7] + " (" + Convert.ToChar(receiveBuffer[7]).ToString() + ")\r\n";
                    TempLog += "Get FW Verson receiveBuffer[8]  : " + receiveBuffer[8] + " (" + Convert.ToChar(receiveBuffer[8]).ToString() + ")\r\n";
                    TempLog += "Get FW Verson receiveBuffer[9]  : " + receiveBuffer[9] + "\r\n";
                    TempLog += "Get FW Verson receiveBuffer[10]  : " + receiveBuffer[10] + "\r\n";
                    TempLog += "Get FW Verson receiveBuffer[11]  : " + receiveBuffer[11] + "\r\n";
                    TempLog += "Get FW Verson receiveBuffer[12]  : " + receiveBuffer[12] + "\r\n";

                    System.Console.WriteLine(TempLog);
                    // Copies the worker's local log to the field so callers can read it after the
                    // method returns.
                    this.TempLog = TempLog;

                    // A reply is accepted only if byte 1 is 0xA9, byte 5 echoes the command sent,
                    // and 0x5C sits at the reply's own length+3, for example index 9 when its
                    // length byte is 6.
                    if (receiveBuffer[1] == 0xA9 && receiveBuffer[5] == OUTBuffer[5] && receiveBuffer[receiveBuffer[2] + 3] == 0x5C)
                    {
                        // Length 6 gives two parts. Length 7 gives three, except that a third
                        // character '0' is dropped: bytes '1','2','0' give "1.2", while
                        // '1','2','3' give "1.2.3". Any other length leaves the result empty.
                        if (receiveBuffer[2] == 6)
                        {
                            Return_Version = (Convert.ToChar(receiveBuffer[6]).ToString() +
                                ("." + Convert.ToChar(receiveBuffer[7]).ToString()));
                        }
                        else if (receiveBuffer[2] == 7)
                        {
                            if (Convert.ToChar(receiveBuffer[8]).ToString() == "0")
                            {
                                Return_Version = (Convert.ToChar(receiveBuffer[6]).ToString() +
                                    ("." + Convert.ToChar(receiveBuffer[7]).ToString()));
                            }
                            else
                            {
                                Return_Version = (Convert.ToChar(receiveBuffer[6]).ToString() +
                                    ("." + Convert.ToChar(receiveBuffer[7]).ToString() +
                                     ("." + Convert.ToChar(receiveBuffer[8]).ToString())));
                            }
                        }
                    }
                }
            };

            // The lambda captures Return_Version and Version_Flag, so the worker's assignment
            // reaches this method's return only if it happens before the wait below ends.
            IAsyncResult handle = action.BeginInvoke(null, null);

            // After 50 ms the method returns whatever the result holds at that moment. The worker
            // may still be running, with a buffer and log of its own.
            if (handle.AsyncWaitHandle.WaitOne(50))
            {
                handle.AsyncWaitHandle.Close();
                Console.WriteLine("Method successful.");
            }
            else
            {
                Console.WriteLine("Method timed out.");
            }
            return Return_Version;
        }

        /// <summary>
        /// Sends command 0x9E with no payload and returns reply byte 6 as a one-character string.
        /// Returns an empty string on timeout or on a reply that fails the header, echo and
        /// terminator checks.
        /// </summary>
        public string getModelType()
        {
            string Return_ModelType = "";

            // The worker captures this local and appends its dump to it, so the logged text begins
            // with this header line.
            string TempLog = "Start Model Type.\r\n";

            Action action = () =>
            {
                byte[] receiveBuffer = new byte[reportSize];
                UInt32 BytesRead = 0;
                // The worker may outlive the 50 ms wait, so it keeps its own request and log.
                byte[] OUTBuffer = new byte[reportSize];

                for (UInt32 i = 1; i < reportSize; i++)
                    OUTBuffer[i] = 0xFF;

                OUTBuffer[0] = 0x00;
                OUTBuffer[1] = 0xA9;
                OUTBuffer[2] = 0x04;
                OUTBuffer[3] = 0x01;
                OUTBuffer[4] = 0x00;
                OUTBuffer[5] = 0x9E;
                OUTBuffer[OUTBuffer[2] + 2] = Convert.ToByte(GetCheckSum(OUTBuffer, OUTBuffer[2]));
                OUTBuffer[OUTBuffer[2] + 3] = 0x5C; // "\"

                BytesWritten = PROTOCOL.USB.sendPacket(WriteHandleToUSBDevice, OUTBuffer, reportSize);

                System.Threading.Thread.Sleep(10);

                for (UInt32 i = 0; i < reportSize; i++)
                    receiveBuffer[i] = 0xFF;

                BytesRead = 0;
                BytesWritten = PROTOCOL.USB.sendPacket(WriteHandleToUSBDevice, OUTBuffer, reportSize);

                // Unlike the version query, this one also sleeps between the second send and the
                // read. The two 10 ms sleeps leave at most about 30 ms of the 50 ms wait for the
                // sends and the read.
                System.Threading.Thread.Sleep(10);
                PROTOCOL.USB.receivePacket(ReadHandleToUSBDevice, receiveBuffer, reportSize, ref BytesRead, true);

                if (receiveBuffer != null)
                {
                    TempLog += "Get Model Type receiveBuffer[3]  : " + receiveBuffer[3] + "\r\n";
                    TempLog += "Get Model Type receiveBuffer[4]  : " + receiveBuffer[4] + "\r\n";
                    TempLog += "Get Model Type receiveBuffer[5]  : " + receiveBuffer[5] + " <==> " + OUTBuffer[5] + "\r\n";
                    TempLog += "Get Model Type receiveBuffer[6]  : " + receiveBuffer[6] + " (" + Convert.ToChar(receiveBuffer[6]).ToString() + ")\r\n";
                    TempLog += "Get Model Type receiveBuffer[7]  : " + receiveBuffer[7] + "\r\n";
                    TempLog += "Get Model Type receiveBuffer[8]  : " + receiveBuffer[8] + "\r\n";
                    TempLog += "Get Model Type receiveBuffer[9]  : " + receiveBuffer[9] + "\r\n";
                    TempLog += "Get Model Type receiveBuffer[10]  : " + receiveBuffer[10] + "\r\n";
                    TempLog += "Get Model Type receiveBuffer[11]  : " + receiveBuffer[11] + "\r\n";
                    TempLog += "Get Model Type receiveBuffer[12]  : " + receiveBuffer[12] + "\r\n";

                    System.Console.WriteLine(TempLog);
                    this.TempLog = TempLog;

                    if (receiveBuffer[1] == 0xA9 && receiveBuffer[5] == OUTBuffer[5] && receiveBuffer[receiveBuffer[2] + 3] == 0x5C)
                    {
                        Return_ModelType = (Convert.ToChar(receiveBuffer[6]).ToString());
                    }
                }
            };

            // If the worker misses the 50 ms window, the method returns an empty string while the
            // worker keeps running and may still overwrite the TempLog field later.
            IAsyncResult handle = action.BeginInvoke(null, null);

            if (handle.AsyncWaitHandle.WaitOne(50))
            {
                handle.AsyncWaitHandle.Close();
                Console.WriteLine("Method successful.");
            }
            else
            {
                Console.WriteLine("Method timed out.");
            }
            return Return_ModelType;
        }
    }
}
