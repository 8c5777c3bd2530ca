/*
 * Connects to a remote server through native DLL calls, enumerates its devices, opens them,
 * changes to the root directory, verifies a PIN and calls ETExecute on one file ID with one input
 * byte, then prints the returned bytes in hex. Every native call returns a status code where zero
 * means success. Each later step uses the context buffer that enumeration fills and ETOpen opens.
 * Failures after ETOpen close the context before disconnecting, so calls run in the order connect,
 * enumerate, open, work, close, disconnect.
 */
using System;
using System.Runtime.InteropServices;

namespace ConsoleApplication1
{
    class Program
    {
        /// <summary>
        /// Each import returns a uint status code, and the context list byte array is handed to the
        /// native side to fill or read.
        /// </summary>
        [DllImport("et199_net.dll")]
        public static extern uint ETConnectServer(string hostip);

        [DllImport("et199_net.dll")]
        public static extern uint ETDisConnectServer();

        [DllImport("et199_net.dll")]
        public static extern uint ETEnum(byte[] pETContextList, ref int dwET199Count);

        [DllImport("et199_net.dll")]
        public static extern uint ETOpen(byte[] pETContextList);

        [DllImport("et199_net.dll")]
        public static extern uint ETClose(byte[] pETContextList);
        [DllImport("et199_net.dll")]
        public static extern uint ETChangeDir(byte[] pETContextList, string lpszPath);
        [DllImport("et199_net.dll")]
        public static extern uint ETChangePin(byte[] pETContextList, byte[] pbOldPin, int dwOldPinLen, byte[] pbNewPin, int dwNewPinLen, int dwPinType, byte byPinTryCount);

        [DllImport("et199_net.dll")]
        public static extern uint ETVerifyPin(byte[] pETContextList, byte[] pbPin, int Pinlen, int PinType);

        [DllImport("et199_net.dll")]
        public static extern uint ETExecute(byte[] pETContextList, byte[] FileID, byte[] pInBuffer, int InLen, byte[] pOutBuffer, int dwOutBufferSize, ref int pdwBytesReturned);
        static void Main(string[] args)
        {

            uint ret = 0;
            int device = 0;
            // When a first command-line argument is given, it replaces the built-in host.
            ret = ETConnectServer(args.Length > 0 ? args[0] : "192.168.23.39");
            if (ret != 0)
                Console.WriteLine("ETConnectServer Errror:" + ret.ToString("X"));
            // Passing a null list asks only for the device count, which is written into device.
            // Besides zero, this call also accepts status 0xF0000004 as non-fatal.
            ret = ETEnum(null, ref device);
            if (ret != 0xF0000004 && ret != 0)
            {
                Console.WriteLine("ETEnum 1 Errror:" + ret.ToString("X"));
                ETDisConnectServer();
                return;
            }

            // The list holds 56 bytes per reported device, so two devices need 112 bytes. The
            // second ETEnum call fills it.
            byte[] etContextList = new byte[56 * device];
            ret = ETEnum(etContextList, ref device);
            if (ret != 0)
            {
                Console.WriteLine("ETEnum 2 Errror:" + ret.ToString("X"));
                ETDisConnectServer();
                return;
            }
            ret = ETOpen(etContextList);
            if (ret != 0)
            {
                Console.WriteLine("ETOpen Errror:" + ret.ToString("X"));
                ETDisConnectServer();
                return;
            }

            string hex;
            // Prints bytes 44 through 51 of the opened context. {0:X} does not pad, so 10 prints
            // as A rather than 0A.
            for (int i = 44; i < 52; ++i)
            {
                hex = string.Format("{0:X}", etContextList[i]);
                Console.Write(hex + " ");
            }

            // The PIN is passed as ASCII bytes, with length 8 and PIN type 0, to ETVerifyPin.
            byte[] oldpin = { (byte)'1', (byte)'2', (byte)'3', (byte)'4', (byte)'5', (byte)'6', (byte)'7', (byte)'8' };
            
            // Changes to the root directory, which must succeed before the PIN is verified and
            // ETExecute is called.
            ret = ETChangeDir(etContextList, @"\");
            if (ret != 0)
            {
                Console.WriteLine("ETChangeDir Errror:" + ret.ToString("X"));
                ETClose(etContextList);
                ETDisConnectServer();
                return;
            }
            else
                Console.WriteLine("ETChangeDir Success!");
            ret = ETVerifyPin(etContextList, oldpin, 8, 0);
            if (ret != 0)
            {
                Console.WriteLine("ETVerifyPin Errror:" + ret.ToString("X"));
                ETClose(etContextList);
                ETDisConnectServer();
                return;
            }
            else
                Console.WriteLine("Verify Success!");
            // The file ID is four ASCII characters. The output buffer allows up to 128 bytes, and
            // dwBytesReturned reports how many were written.
            byte[] fileid = { (byte)'0', (byte)'0', (byte)'0', (byte)'1' };
            byte[] pInBuffer = { 0x08 };
            byte[] pOutBuffer = new byte[128];
            int dwBytesReturned = 0;

            ret = ETExecute(etContextList, fileid, pInBuffer, pInBuffer.Length, pOutBuffer, 128, ref dwBytesReturned);
            if (ret != 0)
            {
                ETClose(etContextList);
                ETDisConnectServer();
                Console.WriteLine("ETExecute Errror:" + ret.ToString("X"));
            }
            else
            {
                Console.WriteLine("Execute Success!");
                // Only the first dwBytesReturned bytes are printed, not the whole 128-byte buffer.
                for (int i = 0; i < dwBytesReturned; ++i)
                {
                    hex = string.Format("{0:X}", pOutBuffer[i]);
                    Console.Write(hex + " ");
                }
            }
            // Waits for a key press before closing the context and disconnecting.
            Console.ReadKey();
            ret = ETClose(etContextList);
            ETDisConnectServer();
        }
    }
}
