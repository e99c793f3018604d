/*
 * Takes a settings file path followed by section, key and value triples. It writes each triple,
 * then updates the file and disposes the writer. It then opens a reader on the same path and
 * prints every section header followed by its key=value lines.
 */
using System;
using System.Collections.Specialized;

namespace TalviVel
{
    /// <summary>
    /// Writes the settings given on the command line, then prints the file back.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Needs the path plus at least one whole triple. For example, 7 arguments give (7-1)%3
            // == 0, which is two triples, while 6 arguments give a remainder of 2 and are refused.
            if (args.Length < 4 || (args.Length - 1) % 3 != 0)
            {
                Console.Error.WriteLine("usage: Example.exe <settings file> <section> <key> <value> [<section> <key> <value> ...]");
                return 1;
            }

            SetInifile setIni = new SetInifile(args[0]);
            // i takes the values 1, 4, 7 and so on, so args[i], args[i+1] and args[i+2] are always
            // section, key and value.
            for (int i = 1; i < args.Length; i += 3)
            {
                setIni.SetStrValue(args[i], args[i + 1], args[i + 2]);
            }
            // UpdateFile and Dispose come before the reader is created, the same order the
            // encrypted-file test uses before reading.
            setIni.UpdateFile();
            setIni.Dispose();

            GetIniFile getIni = new GetIniFile(args[0]);
            NameValueCollection values = new NameValueCollection();
            foreach (string section in getIni.GetAllSection())
            {
                Console.WriteLine("[" + section + "]");
                // One collection is passed by ref for every section instead of a new one per
                // section.
                getIni.GetAllValue(section, ref values);
                foreach (string key in values)
                {
                    Console.WriteLine(key + "=" + values[key]);
                }
            }
            getIni.Dispose();
            return 0;
        }
    }
}
