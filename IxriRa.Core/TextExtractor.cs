/*
 * Reads a whole file as one string with File.ReadAllText, returning a corrupted-file marker with
 * the exception message if the read throws.
 */
using System;
using System.IO;

namespace IxriRa.Core
{
    public class TextExtractor
    {
        public string ExtractText(string filePath)
        {
            try
            {
                // .txt files are always UTF-8 for our purposes
                return System.IO.File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                return "[FILE_CORRUPTED] Reason: " + ex.Message;
            }
        }
    }
}
