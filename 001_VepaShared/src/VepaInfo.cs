/*
 * Message payloads: per-version metadata with its release time and PDF hash, and a record pairing
 * that metadata with an availability flag and a data string.
 */
using System;

namespace Vepa.Shared
{
    public class VepaInfo
    {
        public int Version;
        public DateTime ReleaseDateTime;
        public string PdfHash;

        public VepaInfo() { }
    }

    public struct VepaPDF
    {
        public VepaInfo Info;
        public bool FileAvailable;
        public string Data;
    }
}
