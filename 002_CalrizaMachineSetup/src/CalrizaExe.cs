/*
 * Plain data holder for an executable record, with its raw bytes kept in ExeFile next to
 * descriptive fields.
 */
namespace Calriza.MachineSetup
{
    public class CalrizaExe
    {
        public long AplikacijaId { get; set; }
        public string Naziv { get; set; }
        public string Exe { get; set; }
        public string Opis { get; set; }
        public decimal BrojVerzije { get; set; }
        public byte[] ExeFile { get; set; }
    }
}
