/*
 * Checks the command line, then opens the controller's device path twice, once for writing and
 * once for reading, and hands both handles to one Controller_Class that does the chosen job. The
 * update job loads the file into Global and streams it to the controller between start and end
 * calls. Exit code 1 means a usage error, and 0 means the job ran.
 */
using System;
using System.IO;

namespace X360_Controller
{
    /// <summary>
    /// The tool's start: opens the controller's device path and runs one of its jobs.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string command = args.Length > 1 ? args[1] : "";
            // model and bootloader need only the device and the command, while version and update
            // also need a third argument. With no arguments, command is empty and the usage line
            // is printed.
            if (!(command == "model" || command == "bootloader" || (args.Length > 2 && (command == "version" || command == "update"))))
            {
                Console.WriteLine("usage: \"Firmware Update Tool.exe\" DEVICE model | version FLAG | bootloader | update FILE");
                return 1;
            }

            // FileShare.ReadWrite on both opens lets the second stream open the path while the
            // first still holds it.
            using (FileStream writeStream = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            using (FileStream readStream = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Controller_Class controller = new Controller_Class();
                controller.WriteHandleToUSBDevice = writeStream.SafeFileHandle;
                controller.ReadHandleToUSBDevice = readStream.SafeFileHandle;

                if (command == "model")
                {
                    Console.WriteLine("Model: " + controller.getModelType());
                }
                else if (command == "version")
                {
                    // Convert.ToByte throws on text that is not a whole number from 0 to 255.
                    Console.WriteLine("Version: " + controller.getFirmwareORImage_Version(Convert.ToByte(args[2])));
                }
                else if (command == "bootloader")
                {
                    controller.SetBootloaderMode();
                }
                else
                {
                    Global.FileName = args[2];
                    Global.BinaryData_FW = File.ReadAllBytes(Global.FileName);
                    Console.WriteLine(Global.UpdatingMessage);

                    // Burn start, transfer start, the data in blocks of Global.ByteLength bytes,
                    // transfer end, burn end.
                    controller.setEraseFlashData(0x00);
                    controller.SetSendFlashDataStartOrEnd(0x00);
                    for (int offset = 0; offset < Global.BinaryData_FW.Length; offset += Global.ByteLength)
                    {
                        // The last block is cut down to what remains. With a block length of 54, a
                        // 120-byte file goes as blocks of 54, 54 and 12 bytes. An empty file skips
                        // the loop, so only the start and end calls are sent.
                        byte[] block = new byte[Math.Min(Global.ByteLength, Global.BinaryData_FW.Length - offset)];
                        Array.Copy(Global.BinaryData_FW, offset, block, 0, block.Length);
                        controller.SetUpdateFirmwareImageData(block);
                    }
                    controller.SetSendFlashDataStartOrEnd(0x01);
                    controller.setEraseFlashData(0x01);
                }
            }
            return 0;
        }
    }
}
