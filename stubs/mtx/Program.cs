// Stand-in for mtx.exe and the Sony DVD changer that it drives, written from TotalImport's calls:
// `-f changerN [altres] inquiry | status | load S 0 | unload S 0 | transfer A B`. Device changerN
// is a folder of that name in the working folder. In it a disc is a folder holding the DVD's
// files (video_ts): one named by its slot number 1 to 200, `drive` for the drive (element 0) and
// `201` for the import/export slot. A disc moved into 201 is handed out: it is put aside in `out`,
// so that 201 is free for the next one.
using System;
using System.IO;

namespace MtxStub
{
    class Program
    {
        const int ImportExport = 201;

        static int Main(string[] args)
        {
            int arg = 2;
            if (args.Length < 3 || args[0] != "-f")
            {
                Console.Error.WriteLine("usage: mtx -f changerN [altres] inquiry | status | load S 0 | unload S 0 | transfer A B");
                return 1;
            }
            string device = args[1];
            if (args[arg] == "altres")
                arg++;
            if (!Directory.Exists(device))
            {
                Console.Error.WriteLine("cannot open SCSI device '" + device + "'");
                return 1;
            }

            switch (args[arg])
            {
                case "inquiry":
                    Console.WriteLine("Product Type: Medium Changer");
                    Console.WriteLine("Vendor ID: 'SONY'");
                    Console.WriteLine("Product ID: 'DVD changer stand-in'");
                    return 0;
                case "status":
                    Console.WriteLine("  Storage Changer " + device + ":1 Drives, 201 Slots ( 1 Import/Export )");
                    Console.WriteLine("Data Transfer Element 0:" + State(Disc(device, "drive")));
                    for (int slot = 1; slot < ImportExport; slot++)
                        Console.WriteLine("      Storage Element " + slot + ":" + State(Disc(device, slot.ToString())));
                    Console.WriteLine("      Storage Element 201:" + State(Disc(device, "201")));
                    return 0;
                case "load":
                    return Move(device, args[arg + 1], "drive", "Loading media from Storage Element " + args[arg + 1] + " into drive 0...");
                case "unload":
                    return Move(device, "drive", args[arg + 1], "Unloading drive 0 into Storage Element " + args[arg + 1] + "...");
                case "transfer":
                    return Move(device, args[arg + 1], args[arg + 2], "Transferring Storage Element " + args[arg + 1] + " to Storage Element " + args[arg + 2] + "...");
            }
            Console.Error.WriteLine("Unknown command " + args[arg]);
            return 1;
        }

        static string Disc(string device, string element)
        {
            return Path.Combine(device, element);
        }

        static string State(string disc)
        {
            return Directory.Exists(disc) ? "Full" : "Empty";
        }

        static int Move(string device, string from, string to, string message)
        {
            if (!Directory.Exists(Disc(device, from)))
            {
                Console.Error.WriteLine("source Element Address " + (from == "drive" ? "0" : from) + " is Empty");
                return 1;
            }
            if (Directory.Exists(Disc(device, to)))
            {
                Console.Error.WriteLine("Failed: destination Element Address " + (to == "drive" ? "0" : to) + " is Already Full");
                return 1;
            }
            Directory.Move(Disc(device, from), Disc(device, to));
            if (to == ImportExport.ToString())
            {
                Directory.CreateDirectory(Disc(device, "out"));
                Directory.Move(Disc(device, to), Path.Combine(device, "out", "slot" + from + "-" + DateTime.Now.Ticks));
            }
            Console.WriteLine(message + "done");
            return 0;
        }
    }
}
