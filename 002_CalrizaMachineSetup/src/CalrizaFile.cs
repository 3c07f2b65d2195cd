/*
 * Plain data holder for a stored file: its bytes sit in Datoteka beside SHA1, MD5 and Length
 * values, which nothing here computes or checks against them.
 */
using System;

namespace Calriza.MachineSetup
{
    public class CalrizaFile
    {
        public long DatotekaId { get; set; }
        public string Naziv { get; set; }
        public byte[] Datoteka { get; set; }
        public DateTime Datum { get; set; }
        public string SHA1 { get; set; }
        public string MD5 { get; set; }
        public long Length { get; set; }    
    }
}
