// Stand-in for the phone app (not the app itself): serves a folder to the library over TCP.
using System;
using System.Threading;

namespace Phone
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 4)
            {
                Console.Error.WriteLine("usage: Phone.exe <port> <folder> [<encrypt-key-hex> <decrypt-key-hex>]");
                return 2;
            }
            byte[] encrypt = args.Length == 4 ? FromHex(args[2]) : null;
            byte[] decrypt = args.Length == 4 ? FromHex(args[3]) : null;
            PhoneServer server = new PhoneServer(args[1], encrypt, decrypt);
            server.Start(int.Parse(args[0]));
            Console.WriteLine("phone stand-in on 127.0.0.1:{0}, memory {1}{2}", server.Port, args[1], encrypt != null ? ", encrypted" : "");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static byte[] FromHex(string hex)
        {
            byte[] bs = new byte[hex.Length / 2];
            for (int i = 0; i < bs.Length; i++)
            {
                bs[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bs;
        }
    }
}
