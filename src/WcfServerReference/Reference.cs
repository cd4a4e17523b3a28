namespace WcfClientLibrary.WcfServerReference {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="WcfServerReference.IWcfServices")]
    public interface IWcfServices {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfServices/GetDataFromCalcZerv", ReplyAction="http://tempuri.org/IWcfServices/GetDataFromCalcZervResponse")]
        byte[] GetDataFromCalcZerv(string xmlRequest, System.TimeSpan clientTimeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfServices/GetDataFromZerver", ReplyAction="http://tempuri.org/IWcfServices/GetDataFromZerverResponse")]
        byte[] GetDataFromZerver(string strRequest, System.TimeSpan clientTimeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfServices/GetFile", ReplyAction="http://tempuri.org/IWcfServices/GetFile")]
        byte[] GetFile(string strRequest, System.TimeSpan clientTimeout);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class WcfServicesClient : System.ServiceModel.ClientBase<IWcfServices>, IWcfServices {
        
        public WcfServicesClient() {
        }
        
        public WcfServicesClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public WcfServicesClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public WcfServicesClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public WcfServicesClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public byte[] GetDataFromCalcZerv(string xmlRequest, System.TimeSpan clientTimeout) {
            return base.Channel.GetDataFromCalcZerv(xmlRequest, clientTimeout);
        }
        
        public byte[] GetDataFromZerver(string strRequest, System.TimeSpan clientTimeout) {
            return base.Channel.GetDataFromZerver(strRequest, clientTimeout);
        }
        
        public byte[] GetFile(string strRequest, System.TimeSpan clientTimeout) {
            return base.Channel.GetFile(strRequest, clientTimeout);
        }
    }
}
