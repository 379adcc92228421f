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
                string text = System.IO.File.ReadAllText(filePath);
                return text;
            }
            catch (Exception ex)
            {
                return "[FILE_CORRUPTED] Reason: " + ex.Message;
            }
        }
    }
}
