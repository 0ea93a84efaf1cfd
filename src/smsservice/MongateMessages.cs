// Message contracts of the SOAP SMS gateway (wmgw.asmx, namespace http://tempuri.org/) used by the
// svcutil-generated client in MongateService.cs / wmgwSoap.cs. Each request/response is an unwrapped
// message contract whose single Body member is the element <Operation> / <Operation>Response in
// http://tempuri.org/, carrying the matching *RequestBody / *ResponseBody data contract.

#pragma warning disable 1591

namespace smsservice {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateCsSpSendSmsNewRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateCsSpSendSmsNew", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateCsSpSendSmsNewRequestBody Body;
        
        public MongateCsSpSendSmsNewRequest() {
        }
        
        public MongateCsSpSendSmsNewRequest(smsservice.MongateCsSpSendSmsNewRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateCsSpSendSmsNewResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateCsSpSendSmsNewResponse", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateCsSpSendSmsNewResponseBody Body;
        
        public MongateCsSpSendSmsNewResponse() {
        }
        
        public MongateCsSpSendSmsNewResponse(smsservice.MongateCsSpSendSmsNewResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateSendSubmitRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateSendSubmit", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateSendSubmitRequestBody Body;
        
        public MongateSendSubmitRequest() {
        }
        
        public MongateSendSubmitRequest(smsservice.MongateSendSubmitRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateSendSubmitResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateSendSubmitResponse", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateSendSubmitResponseBody Body;
        
        public MongateSendSubmitResponse() {
        }
        
        public MongateSendSubmitResponse(smsservice.MongateSendSubmitResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateMULTIXSendRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateMULTIXSend", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateMULTIXSendRequestBody Body;
        
        public MongateMULTIXSendRequest() {
        }
        
        public MongateMULTIXSendRequest(smsservice.MongateMULTIXSendRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateMULTIXSendResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateMULTIXSendResponse", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateMULTIXSendResponseBody Body;
        
        public MongateMULTIXSendResponse() {
        }
        
        public MongateMULTIXSendResponse(smsservice.MongateMULTIXSendResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateCsGetSmsExExRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateCsGetSmsExEx", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateCsGetSmsExExRequestBody Body;
        
        public MongateCsGetSmsExExRequest() {
        }
        
        public MongateCsGetSmsExExRequest(smsservice.MongateCsGetSmsExExRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateCsGetSmsExExResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateCsGetSmsExExResponse", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateCsGetSmsExExResponseBody Body;
        
        public MongateCsGetSmsExExResponse() {
        }
        
        public MongateCsGetSmsExExResponse(smsservice.MongateCsGetSmsExExResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateCsGetStatusReportExExRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateCsGetStatusReportExEx", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateCsGetStatusReportExExRequestBody Body;
        
        public MongateCsGetStatusReportExExRequest() {
        }
        
        public MongateCsGetStatusReportExExRequest(smsservice.MongateCsGetStatusReportExExRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateCsGetStatusReportExExResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateCsGetStatusReportExExResponse", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateCsGetStatusReportExExResponseBody Body;
        
        public MongateCsGetStatusReportExExResponse() {
        }
        
        public MongateCsGetStatusReportExExResponse(smsservice.MongateCsGetStatusReportExExResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateQueryBalanceRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateQueryBalance", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateQueryBalanceRequestBody Body;
        
        public MongateQueryBalanceRequest() {
        }
        
        public MongateQueryBalanceRequest(smsservice.MongateQueryBalanceRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateQueryBalanceResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateQueryBalanceResponse", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateQueryBalanceResponseBody Body;
        
        public MongateQueryBalanceResponse() {
        }
        
        public MongateQueryBalanceResponse(smsservice.MongateQueryBalanceResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateGetDeliverRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateGetDeliver", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateGetDeliverRequestBody Body;
        
        public MongateGetDeliverRequest() {
        }
        
        public MongateGetDeliverRequest(smsservice.MongateGetDeliverRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class MongateGetDeliverResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="MongateGetDeliverResponse", Namespace="http://tempuri.org/", Order=0)]
        public smsservice.MongateGetDeliverResponseBody Body;
        
        public MongateGetDeliverResponse() {
        }
        
        public MongateGetDeliverResponse(smsservice.MongateGetDeliverResponseBody Body) {
            this.Body = Body;
        }
    }
}
