/*
 * Command-line export of one school year: it checks the argument, registers the SQL Server
 * provider factory and the pt-PT culture, has KstkService build a zip, saves it in the working
 * directory, and prints its path and entries.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using galnevex.Integrations.Kstk;
using ICSharpCode.SharpZipLib.Zip;

namespace EnsinoBasico
{
    /// <summary>The site's part: registers the database provider (here the SQL Server stand-in) and runs the KSTK export of a school year.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int anoLetivo;
            // Exactly one integer argument is accepted; anything else prints the usage line and
            // exits with code 1.
            if (args.Length != 1 || !int.TryParse(args[0], out anoLetivo))
            {
                Console.Error.WriteLine("Uso: EnsinoBasico <ano letivo>");
                return 1;
            }

            DbProviderFactories.RegisterFactory("System.Data.SqlClient", Servers.SqlServer.SqlServerFactory.Instance);
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("pt-PT");

            byte[] zip = new KstkService().GetKSTKFiles(anoLetivo);
            string ficheiro = Path.GetFullPath($"KSTK_{anoLetivo}.zip");
            File.WriteAllBytes(ficheiro, zip);

            Console.WriteLine(ficheiro);
            // Lists the entries from the bytes in memory, not from the saved file.
            using (var zipFile = new ZipFile(new MemoryStream(zip)))
                foreach (ZipEntry entry in zipFile)
                    Console.WriteLine($"  {entry.Name} ({entry.Size} bytes)");
            return 0;
        }
    }
}
