/*
 * Wraps the static DbProperty settings in an injectable IPropertyService. Every property forwards
 * directly to the same-named DbProperty member, except AM_DefaultComputerClass, which reads
 * AMDefaultComputerClass. Getter-only properties leave those values read-only through this
 * service. Nothing is cached, converted or validated here.
 */
using Mimerex.API.Common;

namespace Mimerex.Service.Services.Implementation;

public class PropertyService : ServiceBase, IPropertyService
{
    public PropertyService(Microsoft.Extensions.Logging.ILogger<PropertyService> logger) : base(logger)
    { }

    /// <summary>
    /// A nullable timestamp, so null passes through to and from DbProperty unchanged, as with the
    /// other DbOptimization and RegisterCustomer timestamps.
    /// </summary>
    public DateTime? DbOptimization_LastRequestCreated
    {
        get => DbProperty.DbOptimization_LastRequestCreated;
        set => DbProperty.DbOptimization_LastRequestCreated = value;
    }

    public DateTime? DbOptimization_LastRequestFinished
    {
        get => DbProperty.DbOptimization_LastRequestFinished;
        set => DbProperty.DbOptimization_LastRequestFinished = value;
    }

    public string DbOptimization_LastErrorMessage
    {
        get => DbProperty.DbOptimization_LastErrorMessage;
        set => DbProperty.DbOptimization_LastErrorMessage = value;
    }

    /// <summary>
    /// The user-count timestamp and force flag are writable, while ServiceDesk_UserCount and
    /// ServiceDesk_SolverCount are exposed read-only.
    /// </summary>
    public DateTime ServiceDesk_UserCount_LastUpdate
    {
        get => DbProperty.ServiceDesk_UserCount_LastUpdate;
        set => DbProperty.ServiceDesk_UserCount_LastUpdate = value;
    }

    public bool ServiceDesk_UserCount_ForceUpdate
    {
        get => DbProperty.ServiceDesk_UserCount_ForceUpdate;
        set => DbProperty.ServiceDesk_UserCount_ForceUpdate = value;
    }

    public string DefaultTimeZone => DbProperty.DefaultTimeZone;

    public int ServiceDesk_PeriodicActionIntervalMinutes => DbProperty.ServiceDesk_PeriodicActionIntervalMinutes;
    
    /// <summary>
    /// AzureAdService reads this as the fallback client id when its AzureApplicationId
    /// configuration key is blank. A null or empty value here then turns Entra login off.
    /// </summary>
    public string AzureApplicationId => DbProperty.AzureApplicationId;

    public string SwLib_Url => DbProperty.SwLib_Url;

    public bool Db_Sample => DbProperty.Db_Sample;

    public string SwLib_WebService_Url => DbProperty.SwLib_WebService_Url;

    /// <summary>
    /// Writable so callers can store the next scheduled run time back into DbProperty.
    /// </summary>
    public DateTime SwLib_Autosend_NextTime { 
        get => DbProperty.SwLib_Autosend_NextTime;
        set => DbProperty.SwLib_Autosend_NextTime = value;
    }
    public bool AutoSubmittedEmails_Detect
    {
        get => DbProperty.AutoSubmittedEmails_Detect;
        set => DbProperty.AutoSubmittedEmails_Detect = value;
    }

    public bool PassRequestOnReceivedMail
    {
        get => DbProperty.PassRequestOnReceivedMail;
        set => DbProperty.PassRequestOnReceivedMail = value;
    }

    public bool PassRequestToOperator
    {
        get => DbProperty.PassRequestToOperator;
        set => DbProperty.PassRequestToOperator = value;
    }

    public string MailerDaemons { 
        get => DbProperty.MailerDaemons;
        set => DbProperty.MailerDaemons = value;
    }

    public bool Settings_Check_SendWarning => DbProperty.Settings_Check_SendWarning;

    public bool WebApp_ShowWarningForAdmins
    {
        get => DbProperty.WebApp_ShowWarningForAdmins;
        set => DbProperty.WebApp_ShowWarningForAdmins
            = value;
    }

    public int ServiceDesk_UserCount => DbProperty.ServiceDesk_UserCount;

    public int ServiceDesk_SolverCount => DbProperty.ServiceDesk_SolverCount;

    public DateTime LicenceExpirationLastSend
    {
        get => DbProperty.LicenceExpirationLastSend;
        set => DbProperty.LicenceExpirationLastSend = value;
    }

    /// <summary>
    /// Interval values are returned as stored, and the unit in each name (minutes, seconds, hours)
    /// is left to the caller.
    /// </summary>
    public int ServiceDesk_SendSlaAlertIntervalMinutes => DbProperty.ServiceDesk_SendSlaAlertIntervalMinutes;

    public int MailSendIntervalSeconds => DbProperty.MailSendIntervalSeconds;

    public int AM_DefaultComputerClass => DbProperty.AMDefaultComputerClass;

    public bool RegisterCustomer
    {
        get => DbProperty.RegisterCustomer;
        set => DbProperty.RegisterCustomer = value;
    }

    public DateTime? RegisterCustomer_LastFailedAttempt
    {
        get => DbProperty.RegisterCustomer_LastFailedAttempt;
        set => DbProperty.RegisterCustomer_LastFailedAttempt = value;
    }

    public int RegisterCustomer_RetryIntervalHours => DbProperty.RegisterCustomer_RetryIntervalHours;
}
