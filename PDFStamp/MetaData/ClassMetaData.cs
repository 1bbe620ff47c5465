/*
 * Holds a PDF's six document-information entries and turns them into the two forms a PDF carries:
 * a key/value dictionary and an XMP packet. GetStreamedMetaData builds on GetMetaData, so both
 * forms always hold the same values.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.util;
using iTextSharp.text.xml.xmp;

namespace PDFStamp.MetaData
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ClassMetaData
    {
        /// <summary>
        /// Each entry defaults to "", so an unset field still appears in both forms as an empty
        /// value.
        /// </summary>
        public String Author = "";

        public String Title = "";

        public String Subject = "";

        public String Keywords = "";

        public String Creator = "";

        public String Producer = "";

        // The document's Info entries.
        [ComVisible(true)]
        public INullValueDictionary<String, String> GetMetaData()
        {
            // Entries are set by indexer, so each key is written once, with the current field
            // value.
            NullValueDictionary<String, String> info = new NullValueDictionary<String, String>();
            info["Author"] = Author;
            info["Title"] = Title;
            info["Subject"] = Subject;
            info["Keywords"] = Keywords;
            info["Creator"] = Creator;
            info["Producer"] = Producer;
            return info;
        }

        // The same entries as an XMP packet.
        [ComVisible(true)]
        public byte[] GetStreamedMetaData()
        {
            MemoryStream stream = new MemoryStream();
            // XmpWriter serializes the dictionary into the memory stream. Close comes before
            // ToArray so the packet's closing markup is in the bytes, and MemoryStream.ToArray
            // still works after its stream is closed.
            XmpWriter xmp = new XmpWriter(stream, GetMetaData());
            xmp.Close();
            return stream.ToArray();
        }
    }
}
