/*
 * Packs one file into a zip archive, as SparkOrders does to keep a copy of its database.
 */
using System.IO;
using System.IO.Compression;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Common
{
    public static class ZipHelper
    {
        /// <summary>
        /// A null entryName stores the file under its own name; append adds to an existing
        /// archive instead of replacing it, and deleteSource removes the file once it is packed.
        /// </summary>
        public static void ZipFile(string zipPath, string filePath, string entryName, bool append, bool deleteSource)
        {
            using (var archive = System.IO.Compression.ZipFile.Open(zipPath, append ? ZipArchiveMode.Update : ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(filePath, entryName ?? Path.GetFileName(filePath));
            }

            if (deleteSource)
            {
                File.Delete(filePath);
            }
        }
    }
}
