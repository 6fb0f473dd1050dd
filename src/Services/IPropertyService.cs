namespace Mimerex.Service.Services;

public interface IPropertyService
{
    DateTime? DbOptimization_LastRequestCreated { get; set; }
    DateTime? DbOptimization_LastRequestFinished { get; set; }
    string DbOptimization_LastErrorMessage { get; set; }
    DateTime ServiceDesk_UserCount_LastUpdate { get; set; }
    bool ServiceDesk_UserCount_ForceUpdate { get; set; }
    string DefaultTimeZone { get; }
    int ServiceDesk_PeriodicActionIntervalMinutes { get; }
    string AzureApplicationId { get; }
    string SwLib_Url { get; }
    bool Db_Sample { get; }
    string SwLib_WebService_Url { get; }
    DateTime SwLib_Autosend_NextTime { get; set; }
    bool AutoSubmittedEmails_Detect { get; set; }
    bool PassRequestOnReceivedMail { get; set; }
    bool PassRequestToOperator { get; set; }
    string MailerDaemons { get; set; }
    bool Settings_Check_SendWarning { get; }
    bool WebApp_ShowWarningForAdmins { get; set; }
    int ServiceDesk_UserCount { get; }
    int ServiceDesk_SolverCount { get; }
    DateTime LicenceExpirationLastSend { get; set; }
    int ServiceDesk_SendSlaAlertIntervalMinutes { get; }
    int MailSendIntervalSeconds { get; }
    int AM_DefaultComputerClass { get; }
    bool RegisterCustomer { get; set; }
    DateTime? RegisterCustomer_LastFailedAttempt { get; set; }
    int RegisterCustomer_RetryIntervalHours { get; }
}
