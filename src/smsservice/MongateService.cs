#pragma warning disable 1591

namespace smsservice {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateCsSpSendSmsNewRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string userId;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=1)]
        public string password;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=2)]
        public string pszMobis;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=3)]
        public string pszMsg;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=4)]
        public int iMobiCount;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=5)]
        public string pszSubPort;
        
        public MongateCsSpSendSmsNewRequestBody() {
        }
        
        public MongateCsSpSendSmsNewRequestBody(string userId, string password, string pszMobis, string pszMsg, int iMobiCount, string pszSubPort) {
            this.userId = userId;
            this.password = password;
            this.pszMobis = pszMobis;
            this.pszMsg = pszMsg;
            this.iMobiCount = iMobiCount;
            this.pszSubPort = pszSubPort;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateSendSubmitRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string userId;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=1)]
        public string password;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=2)]
        public string pszMobis;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=3)]
        public string pszMsg;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=4)]
        public int iMobiCount;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=5)]
        public string pszSubPort;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=6)]
        public string MsgId;
        
        public MongateSendSubmitRequestBody() {
        }
        
        public MongateSendSubmitRequestBody(string userId, string password, string pszMobis, string pszMsg, int iMobiCount, string pszSubPort, string MsgId) {
            this.userId = userId;
            this.password = password;
            this.pszMobis = pszMobis;
            this.pszMsg = pszMsg;
            this.iMobiCount = iMobiCount;
            this.pszSubPort = pszSubPort;
            this.MsgId = MsgId;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateMULTIXSendRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string userId;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=1)]
        public string password;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=2)]
        public string multixmt;
        
        public MongateMULTIXSendRequestBody() {
        }
        
        public MongateMULTIXSendRequestBody(string userId, string password, string multixmt) {
            this.userId = userId;
            this.password = password;
            this.multixmt = multixmt;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateCsGetSmsExExRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string userId;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=1)]
        public string password;
        
        public MongateCsGetSmsExExRequestBody() {
        }
        
        public MongateCsGetSmsExExRequestBody(string userId, string password) {
            this.userId = userId;
            this.password = password;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateCsGetStatusReportExExRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string userId;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=1)]
        public string password;
        
        public MongateCsGetStatusReportExExRequestBody() {
        }
        
        public MongateCsGetStatusReportExExRequestBody(string userId, string password) {
            this.userId = userId;
            this.password = password;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateQueryBalanceRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string userId;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=1)]
        public string password;
        
        public MongateQueryBalanceRequestBody() {
        }
        
        public MongateQueryBalanceRequestBody(string userId, string password) {
            this.userId = userId;
            this.password = password;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateGetDeliverRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string userId;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=1)]
        public string password;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=2)]
        public int iReqType;
        
        public MongateGetDeliverRequestBody() {
        }
        
        public MongateGetDeliverRequestBody(string userId, string password, int iReqType) {
            this.userId = userId;
            this.password = password;
            this.iReqType = iReqType;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateCsSpSendSmsNewResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string MongateCsSpSendSmsNewResult;
        
        public MongateCsSpSendSmsNewResponseBody() {
        }
        
        public MongateCsSpSendSmsNewResponseBody(string MongateCsSpSendSmsNewResult) {
            this.MongateCsSpSendSmsNewResult = MongateCsSpSendSmsNewResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateSendSubmitResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string MongateSendSubmitResult;
        
        public MongateSendSubmitResponseBody() {
        }
        
        public MongateSendSubmitResponseBody(string MongateSendSubmitResult) {
            this.MongateSendSubmitResult = MongateSendSubmitResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateMULTIXSendResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string MongateMULTIXSendResult;
        
        public MongateMULTIXSendResponseBody() {
        }
        
        public MongateMULTIXSendResponseBody(string MongateMULTIXSendResult) {
            this.MongateMULTIXSendResult = MongateMULTIXSendResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateCsGetSmsExExResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string MongateCsGetSmsExExResult;
        
        public MongateCsGetSmsExExResponseBody() {
        }
        
        public MongateCsGetSmsExExResponseBody(string MongateCsGetSmsExExResult) {
            this.MongateCsGetSmsExExResult = MongateCsGetSmsExExResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateCsGetStatusReportExExResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string MongateCsGetStatusReportExExResult;
        
        public MongateCsGetStatusReportExExResponseBody() {
        }
        
        public MongateCsGetStatusReportExExResponseBody(string MongateCsGetStatusReportExExResult) {
            this.MongateCsGetStatusReportExExResult = MongateCsGetStatusReportExExResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateQueryBalanceResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string MongateQueryBalanceResult;
        
        public MongateQueryBalanceResponseBody() {
        }
        
        public MongateQueryBalanceResponseBody(string MongateQueryBalanceResult) {
            this.MongateQueryBalanceResult = MongateQueryBalanceResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class MongateGetDeliverResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public string MongateGetDeliverResult;
        
        public MongateGetDeliverResponseBody() {
        }
        
        public MongateGetDeliverResponseBody(string MongateGetDeliverResult) {
            this.MongateGetDeliverResult = MongateGetDeliverResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public interface wmgwSoapChannel : smsservice.wmgwSoap, System.ServiceModel.IClientChannel {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class wmgwSoapClient : System.ServiceModel.ClientBase<smsservice.wmgwSoap>, smsservice.wmgwSoap {
        
        public wmgwSoapClient(EndpointConfiguration endpointConfiguration) : 
                base(wmgwSoapClient.GetBindingForEndpoint(endpointConfiguration), wmgwSoapClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public wmgwSoapClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(wmgwSoapClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public wmgwSoapClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(wmgwSoapClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public wmgwSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<smsservice.MongateCsSpSendSmsNewResponse> smsservice.wmgwSoap.MongateCsSpSendSmsNewAsync(smsservice.MongateCsSpSendSmsNewRequest request) {
            return base.Channel.MongateCsSpSendSmsNewAsync(request);
        }
        
        public System.Threading.Tasks.Task<smsservice.MongateCsSpSendSmsNewResponse> MongateCsSpSendSmsNewAsync(string userId, string password, string pszMobis, string pszMsg, int iMobiCount, string pszSubPort) {
            smsservice.MongateCsSpSendSmsNewRequest inValue = new smsservice.MongateCsSpSendSmsNewRequest();
            inValue.Body = new smsservice.MongateCsSpSendSmsNewRequestBody();
            inValue.Body.userId = userId;
            inValue.Body.password = password;
            inValue.Body.pszMobis = pszMobis;
            inValue.Body.pszMsg = pszMsg;
            inValue.Body.iMobiCount = iMobiCount;
            inValue.Body.pszSubPort = pszSubPort;
            return ((smsservice.wmgwSoap)(this)).MongateCsSpSendSmsNewAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<smsservice.MongateSendSubmitResponse> smsservice.wmgwSoap.MongateSendSubmitAsync(smsservice.MongateSendSubmitRequest request) {
            return base.Channel.MongateSendSubmitAsync(request);
        }
        
        public System.Threading.Tasks.Task<smsservice.MongateSendSubmitResponse> MongateSendSubmitAsync(string userId, string password, string pszMobis, string pszMsg, int iMobiCount, string pszSubPort, string MsgId) {
            smsservice.MongateSendSubmitRequest inValue = new smsservice.MongateSendSubmitRequest();
            inValue.Body = new smsservice.MongateSendSubmitRequestBody();
            inValue.Body.userId = userId;
            inValue.Body.password = password;
            inValue.Body.pszMobis = pszMobis;
            inValue.Body.pszMsg = pszMsg;
            inValue.Body.iMobiCount = iMobiCount;
            inValue.Body.pszSubPort = pszSubPort;
            inValue.Body.MsgId = MsgId;
            return ((smsservice.wmgwSoap)(this)).MongateSendSubmitAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<smsservice.MongateMULTIXSendResponse> smsservice.wmgwSoap.MongateMULTIXSendAsync(smsservice.MongateMULTIXSendRequest request) {
            return base.Channel.MongateMULTIXSendAsync(request);
        }
        
        public System.Threading.Tasks.Task<smsservice.MongateMULTIXSendResponse> MongateMULTIXSendAsync(string userId, string password, string multixmt) {
            smsservice.MongateMULTIXSendRequest inValue = new smsservice.MongateMULTIXSendRequest();
            inValue.Body = new smsservice.MongateMULTIXSendRequestBody();
            inValue.Body.userId = userId;
            inValue.Body.password = password;
            inValue.Body.multixmt = multixmt;
            return ((smsservice.wmgwSoap)(this)).MongateMULTIXSendAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<smsservice.MongateCsGetSmsExExResponse> smsservice.wmgwSoap.MongateCsGetSmsExExAsync(smsservice.MongateCsGetSmsExExRequest request) {
            return base.Channel.MongateCsGetSmsExExAsync(request);
        }
        
        public System.Threading.Tasks.Task<smsservice.MongateCsGetSmsExExResponse> MongateCsGetSmsExExAsync(string userId, string password) {
            smsservice.MongateCsGetSmsExExRequest inValue = new smsservice.MongateCsGetSmsExExRequest();
            inValue.Body = new smsservice.MongateCsGetSmsExExRequestBody();
            inValue.Body.userId = userId;
            inValue.Body.password = password;
            return ((smsservice.wmgwSoap)(this)).MongateCsGetSmsExExAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<smsservice.MongateCsGetStatusReportExExResponse> smsservice.wmgwSoap.MongateCsGetStatusReportExExAsync(smsservice.MongateCsGetStatusReportExExRequest request) {
            return base.Channel.MongateCsGetStatusReportExExAsync(request);
        }
        
        public System.Threading.Tasks.Task<smsservice.MongateCsGetStatusReportExExResponse> MongateCsGetStatusReportExExAsync(string userId, string password) {
            smsservice.MongateCsGetStatusReportExExRequest inValue = new smsservice.MongateCsGetStatusReportExExRequest();
            inValue.Body = new smsservice.MongateCsGetStatusReportExExRequestBody();
            inValue.Body.userId = userId;
            inValue.Body.password = password;
            return ((smsservice.wmgwSoap)(this)).MongateCsGetStatusReportExExAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<smsservice.MongateQueryBalanceResponse> smsservice.wmgwSoap.MongateQueryBalanceAsync(smsservice.MongateQueryBalanceRequest request) {
            return base.Channel.MongateQueryBalanceAsync(request);
        }
        
        public System.Threading.Tasks.Task<smsservice.MongateQueryBalanceResponse> MongateQueryBalanceAsync(string userId, string password) {
            smsservice.MongateQueryBalanceRequest inValue = new smsservice.MongateQueryBalanceRequest();
            inValue.Body = new smsservice.MongateQueryBalanceRequestBody();
            inValue.Body.userId = userId;
            inValue.Body.password = password;
            return ((smsservice.wmgwSoap)(this)).MongateQueryBalanceAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<smsservice.MongateGetDeliverResponse> smsservice.wmgwSoap.MongateGetDeliverAsync(smsservice.MongateGetDeliverRequest request) {
            return base.Channel.MongateGetDeliverAsync(request);
        }
        
        public System.Threading.Tasks.Task<smsservice.MongateGetDeliverResponse> MongateGetDeliverAsync(string userId, string password, int iReqType) {
            smsservice.MongateGetDeliverRequest inValue = new smsservice.MongateGetDeliverRequest();
            inValue.Body = new smsservice.MongateGetDeliverRequestBody();
            inValue.Body.userId = userId;
            inValue.Body.password = password;
            inValue.Body.iReqType = iReqType;
            return ((smsservice.wmgwSoap)(this)).MongateGetDeliverAsync(inValue);
        }
        
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        public virtual System.Threading.Tasks.Task CloseAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.wmgwSoap)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.AllowCookies = true;
                return result;
            }
            if ((endpointConfiguration == EndpointConfiguration.wmgwSoap12)) {
                System.ServiceModel.Channels.CustomBinding result = new System.ServiceModel.Channels.CustomBinding();
                System.ServiceModel.Channels.TextMessageEncodingBindingElement textBindingElement = new System.ServiceModel.Channels.TextMessageEncodingBindingElement();
                textBindingElement.MessageVersion = System.ServiceModel.Channels.MessageVersion.CreateVersion(System.ServiceModel.EnvelopeVersion.Soap12, System.ServiceModel.Channels.AddressingVersion.None);
                result.Elements.Add(textBindingElement);
                System.ServiceModel.Channels.HttpTransportBindingElement httpBindingElement = new System.ServiceModel.Channels.HttpTransportBindingElement();
                httpBindingElement.AllowCookies = true;
                httpBindingElement.MaxBufferSize = int.MaxValue;
                httpBindingElement.MaxReceivedMessageSize = 2147483647;
                result.Elements.Add(httpBindingElement);
                return result;
            }
            throw new System.InvalidOperationException(string.Format("找不到名称为“{0}”的终结点。", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.wmgwSoap)) {
                return new System.ServiceModel.EndpointAddress("http://203.0.113.29:9003/MWGate/wmgw.asmx");
            }
            if ((endpointConfiguration == EndpointConfiguration.wmgwSoap12)) {
                return new System.ServiceModel.EndpointAddress("http://203.0.113.29:9003/MWGate/wmgw.asmx");
            }
            throw new System.InvalidOperationException(string.Format("找不到名称为“{0}”的终结点。", endpointConfiguration));
        }
        
        public enum EndpointConfiguration {
            
            wmgwSoap,
            
            wmgwSoap12,
        }
    }
}
