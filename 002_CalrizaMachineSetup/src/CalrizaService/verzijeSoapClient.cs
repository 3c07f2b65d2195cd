namespace Calriza.MachineSetup.CalrizaService {

    /// <summary>
    /// Client of the verzije.asmx deploy web service: one forwarder per contract operation.
    /// </summary>
    public partial class verzijeSoapClient : System.ServiceModel.ClientBase<verzijeSoap>, verzijeSoap {

        public verzijeSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }

        public bool fncKopirajStareVerzije(ref string Greska, int StariBrojUpdate, int NoviBrojUpdate, object p) {
            return base.Channel.fncKopirajStareVerzije(ref Greska, StariBrojUpdate, NoviBrojUpdate, p);
        }

        public bool fncKopirajNoveVerzije(ref string Greska, System.Data.DataSet ds, int StariBrojUpdate, int NoviBrojUpdate, object p) {
            return base.Channel.fncKopirajNoveVerzije(ref Greska, ds, StariBrojUpdate, NoviBrojUpdate, p);
        }

        public bool fncRaspakujBaze(ref string Greska, int StariBrojUpdate, object p) {
            return base.Channel.fncRaspakujBaze(ref Greska, StariBrojUpdate, p);
        }

        public int GetCurrentUpdateNumber() {
            return base.Channel.GetCurrentUpdateNumber();
        }

        public CalrizaFile[] GetExeDependencies(string[] exeFiles) {
            return base.Channel.GetExeDependencies(exeFiles);
        }

        public CalrizaFile[] GetFileDependencies(string[] fileNames) {
            return base.Channel.GetFileDependencies(fileNames);
        }

        public CalrizaExe[] GetExeInfo(string[] fileNames) {
            return base.Channel.GetExeInfo(fileNames);
        }
    }
}
