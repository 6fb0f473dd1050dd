/*
 * Logging helpers: copy a section's properties into an exception's Data with two secrets masked,
 * mask the password in a SQL Server connection string, and write an object's text, flattening
 * nested collections into braces.
 */
using Mimerex.API.Common.Model.Database;
using Microsoft.Data.SqlClient;
using System;
using System.Collections;
using System.Reflection;
using System.Text;

namespace Mimerex.Service.Utils
{
    internal class LogHelper
    {
        /// <summary>
        /// Adds section to Exception data with properties of tHdSection
        /// </summary>
        /// <param name="sectionInfo">Section to get properties from</param>
        /// <param name="exception">Exception object in which to add properties</param>
        internal static void FetchSectionInfoIntoException(tHdSection sectionInfo, Exception exception)
        {
            // Reads every public property by reflection; Data.Add throws if a key with the same
            // name is already present, so a second call on the same exception fails.
            PropertyInfo[] sectionProperties = sectionInfo.GetType().GetProperties();

            foreach (PropertyInfo sectionProperty in sectionProperties)
            {
                String elementName = sectionProperty.Name;

                // The mailbox password and the client secret are replaced by a fixed mask, so
                // their values never reach the exception data.
                if (elementName == "sHdSectionMailboxPassword")
                {
                    exception.Data.Add(elementName, "*******");
                }
                else if (elementName == "EwsClientSecret")
                {
                    exception.Data.Add(elementName, "*******");
                }
                else
                {
                    exception.Data.Add(elementName, sectionProperty.GetValue(sectionInfo, null));
                }
            }
        }

        internal static string HidePasswordInConnectionString(string connectionString)
        {
            try
            {
                SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
                // An empty password is left as it is, so the output still shows that no password
                // was set.
                if (sqlConnectionStringBuilder.Password.Length > 0)
                {
                    sqlConnectionStringBuilder.Password = "*****";
                }

                return sqlConnectionStringBuilder.ConnectionString;
            }
            catch (Exception)
            {
                // If the string cannot be parsed, only the mask is returned, so nothing from the
                // input reaches the log.
                return "*****";
            }
        }

        internal static void ExpandObject(StringBuilder stringBuilder, object o)
        {
            if (o == null)
            {
                // A null object appends nothing, and that includes a null element inside a
                // collection.
                return;
            }

            IEnumerable enumerable = o as IEnumerable;
            // Strings are enumerable but are kept whole; for example, a list holding 1 and an
            // array {2, 3} is written as {1, {2, 3}}.
            if (enumerable != null && o.GetType() != typeof(string))
            {
                int i = 0;

                stringBuilder.Append('{');
                foreach (object next in enumerable)
                {
                    if (i > 0)
                    {
                        stringBuilder.Append(", ");
                    }
                    ExpandObject(stringBuilder, next);
                    i++;
                }
                stringBuilder.Append('}');
            }
            else
            {
                stringBuilder.Append(o.ToString());
            }
        }
    }
}
