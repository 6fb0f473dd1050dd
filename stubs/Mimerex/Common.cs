// Stand-in for the Mimerex library (outside code): persons, properties, locale and activation,
// read from and written to the tenant database of the current connection scope.
using System.Globalization;
using System.Runtime.CompilerServices;
using Dapper;
using Mimerex.ActivationKey.Modules;
using Mimerex.API.Common.Model.Database;
using Mimerex.Context;
using Mimerex.Global;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Holds no licence: every module is refused and no key is made or accepted.
    /// </summary>
    public static class Activation
    {
        public static bool IsModuleActivated(ModuleInfo.ModuleId moduleId) => false;

        public static string OrganizationName => null;

        public static LicenseModule GetModule(ModuleInfo.ModuleId moduleId) => null;
    }

    public static class Person
    {
        public static tPerson GetById(int personId)
        {
            using var scope = MimerexContext.GetConnectionScope();
            return scope.Connection.QuerySingleOrDefault<tPerson>("SELECT * FROM tPerson WHERE Id = @personId", new { personId }, scope.Transaction);
        }

        public static tPerson GetGuest()
        {
            using var scope = MimerexContext.GetConnectionScope();
            return Global.Person.GetByLogin(scope.Connection, scope.Transaction, "GUEST");
        }

        public static tPerson GetSystem()
        {
            using var scope = MimerexContext.GetConnectionScope();
            return Global.Person.GetSystem(scope.Connection, scope.Transaction);
        }

        public static void InsertToEmailUsage(int personId, string email)
        {
            using var scope = MimerexContext.GetConnectionScope();
            scope.Connection.Execute("INSERT INTO tPersonEmailUsage (iPersonId, sEmail, dUsed) VALUES (@personId, @email, @used)",
                new { personId, email, used = DateTime.Now }, scope.Transaction);
        }
    }

    public static class Locale
    {
        public static int GetDatabaseLocaleId() => DbProperty.Get<int>("LocaleId");
    }

    /// <summary>
    /// Database properties, one row of tDbProperty each; a missing row gives the type's default.
    /// </summary>
    public static class DbProperty
    {
        public static DateTime? DbOptimization_LastRequestCreated { get => Get<DateTime?>(); set => Set(value); }
        public static DateTime? DbOptimization_LastRequestFinished { get => Get<DateTime?>(); set => Set(value); }
        public static string DbOptimization_LastErrorMessage { get => Get<string>(); set => Set(value); }
        public static DateTime ServiceDesk_UserCount_LastUpdate { get => Get<DateTime>(); set => Set(value); }
        public static bool ServiceDesk_UserCount_ForceUpdate { get => Get<bool>(); set => Set(value); }
        public static string DefaultTimeZone => Get<string>();
        public static int ServiceDesk_PeriodicActionIntervalMinutes => Get<int>();
        public static string AzureApplicationId => Get<string>();
        public static string SwLib_Url => Get<string>();
        public static bool Db_Sample => Get<bool>();
        public static string SwLib_WebService_Url => Get<string>();
        public static DateTime SwLib_Autosend_NextTime { get => Get<DateTime>(); set => Set(value); }
        public static bool AutoSubmittedEmails_Detect { get => Get<bool>(); set => Set(value); }
        public static bool PassRequestOnReceivedMail { get => Get<bool>(); set => Set(value); }
        public static bool PassRequestToOperator { get => Get<bool>(); set => Set(value); }
        public static string MailerDaemons { get => Get<string>(); set => Set(value); }
        public static bool Settings_Check_SendWarning => Get<bool>();
        public static bool WebApp_ShowWarningForAdmins { get => Get<bool>(); set => Set(value); }
        public static int ServiceDesk_UserCount => Get<int>();
        public static int ServiceDesk_SolverCount => Get<int>();
        public static DateTime LicenceExpirationLastSend { get => Get<DateTime>(); set => Set(value); }
        public static int ServiceDesk_SendSlaAlertIntervalMinutes => Get<int>();
        public static int MailSendIntervalSeconds => Get<int>();
        public static int AMDefaultComputerClass => Get<int>();
        public static bool RegisterCustomer { get => Get<bool>(); set => Set(value); }
        public static DateTime? RegisterCustomer_LastFailedAttempt { get => Get<DateTime?>(); set => Set(value); }
        public static int RegisterCustomer_RetryIntervalHours => Get<int>();

        internal static T Get<T>([CallerMemberName] string name = null)
        {
            using var scope = MimerexContext.GetConnectionScope();
            var value = scope.Connection.ExecuteScalar<string>(
                "SELECT sDbPropertyValue FROM tDbProperty WHERE sDbPropertyName = @name", new { name }, scope.Transaction);
            if (value == null)
                return default;
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        private static void Set<T>(T value, [CallerMemberName] string name = null)
        {
            var text = value switch { null => null, DateTime date => date.ToString("o"), _ => Convert.ToString(value, CultureInfo.InvariantCulture) };
            using var scope = MimerexContext.GetConnectionScope();
            if (scope.Connection.Execute("UPDATE tDbProperty SET sDbPropertyValue = @text WHERE sDbPropertyName = @name", new { text, name }, scope.Transaction) == 0)
                scope.Connection.Execute("INSERT INTO tDbProperty (sDbPropertyName, sDbPropertyValue) VALUES (@name, @text)", new { text, name }, scope.Transaction);
        }
    }
}

namespace Mimerex.API.Common.Model
{
    public class AadSetting
    {
        public string TenantId { get; set; }
        public string ApplicationId { get; set; }
        public string Secret { get; set; }
    }
}

namespace Mimerex.API.Common.Model.Database
{
    public class tPerson
    {
        public int Id { get; set; }
        public bool bPersonAccountDisabled { get; set; }
    }

    public class tHdSection
    {
        public string sHdSectionName { get; set; }
        public string sHdSectionMailboxPassword { get; set; }
        public string EwsClientSecret { get; set; }
    }
}
