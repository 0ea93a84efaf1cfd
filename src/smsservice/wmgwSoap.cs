namespace smsservice {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="smsservice.wmgwSoap")]
    public interface wmgwSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/MongateCsSpSendSmsNew", ReplyAction="*")]
        System.Threading.Tasks.Task<smsservice.MongateCsSpSendSmsNewResponse> MongateCsSpSendSmsNewAsync(smsservice.MongateCsSpSendSmsNewRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/MongateSendSubmit", ReplyAction="*")]
        System.Threading.Tasks.Task<smsservice.MongateSendSubmitResponse> MongateSendSubmitAsync(smsservice.MongateSendSubmitRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/MongateMULTIXSend", ReplyAction="*")]
        System.Threading.Tasks.Task<smsservice.MongateMULTIXSendResponse> MongateMULTIXSendAsync(smsservice.MongateMULTIXSendRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/MongateCsGetSmsExEx", ReplyAction="*")]
        System.Threading.Tasks.Task<smsservice.MongateCsGetSmsExExResponse> MongateCsGetSmsExExAsync(smsservice.MongateCsGetSmsExExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/MongateCsGetStatusReportExEx", ReplyAction="*")]
        System.Threading.Tasks.Task<smsservice.MongateCsGetStatusReportExExResponse> MongateCsGetStatusReportExExAsync(smsservice.MongateCsGetStatusReportExExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/MongateQueryBalance", ReplyAction="*")]
        System.Threading.Tasks.Task<smsservice.MongateQueryBalanceResponse> MongateQueryBalanceAsync(smsservice.MongateQueryBalanceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/MongateGetDeliver", ReplyAction="*")]
        System.Threading.Tasks.Task<smsservice.MongateGetDeliverResponse> MongateGetDeliverAsync(smsservice.MongateGetDeliverRequest request);

    }
}
