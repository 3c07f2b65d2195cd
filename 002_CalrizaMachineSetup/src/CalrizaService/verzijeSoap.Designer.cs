namespace Calriza.MachineSetup.CalrizaService {

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://calriza.hr/", ConfigurationName="CalrizaService.verzijeSoap")]
    public interface verzijeSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://calriza.hr/fncKopirajStareVerzije", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool fncKopirajStareVerzije(ref string Greska, int StariBrojUpdate, int NoviBrojUpdate, object p);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://calriza.hr/fncKopirajNoveVerzije", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool fncKopirajNoveVerzije(ref string Greska, System.Data.DataSet ds, int StariBrojUpdate, int NoviBrojUpdate, object p);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://calriza.hr/fncRaspakujBaze", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool fncRaspakujBaze(ref string Greska, int StariBrojUpdate, object p);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://calriza.hr/GetCurrentUpdateNumber", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        int GetCurrentUpdateNumber();

        [System.ServiceModel.OperationContractAttribute(Action = "http://calriza.hr/GetExeDependencies", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        CalrizaFile[] GetExeDependencies(string[] exeFiles);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://calriza.hr/GetFileDependencies", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        CalrizaFile[] GetFileDependencies(string[] fileNames);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://calriza.hr/GetExeInfo", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        CalrizaExe[] GetExeInfo(string[] fileNames);
    }
}
