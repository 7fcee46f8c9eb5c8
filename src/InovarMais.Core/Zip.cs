/*
 * Packs named texts into one in-memory ZIP archive. Each dictionary entry becomes one UTF-8
 * archive entry, and any password is set before the first entry is written.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace InovarMais.Core
{
    public static class Zip
    {
        /// <summary>A ZIP with one entry per file name holding its text (UTF-8); password-protected when a password is given.</summary>
        public static byte[] CompressStrings(Dictionary<string, string> ficheiros, string password)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipOutputStream(ms))
                {
                    if (!string.IsNullOrEmpty(password))
                        zip.Password = password;
                    // Entries follow the dictionary's enumeration order, and a null text becomes
                    // an empty entry.
                    foreach (var ficheiro in ficheiros)
                    {
                        var bytes = Encoding.UTF8.GetBytes(ficheiro.Value ?? "");
                        zip.PutNextEntry(new ZipEntry(ficheiro.Key) { Size = bytes.Length });
                        zip.Write(bytes, 0, bytes.Length);
                        zip.CloseEntry();
                    }
                }
                // The bytes are read only after the ZipOutputStream has been disposed, which
                // writes the archive's closing directory into the MemoryStream; reading them
                // earlier would give an incomplete archive.
                return ms.ToArray();
            }
        }
    }
}
