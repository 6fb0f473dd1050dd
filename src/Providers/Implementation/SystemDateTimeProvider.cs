/*
 * Implements IDateTimeProvider by passing each member straight to the matching static DateTime
 * member, giving local time everywhere except UtcNow.
 */
using System;

namespace Mimerex.Service.Providers.Implementation
{
    public class SystemDateTimeProvider : IDateTimeProvider
    {
        public DateTime Now => DateTime.Now;

        public DateTime Today => DateTime.Today;

        public DateTime UtcNow => DateTime.UtcNow;

        public DateTime MinValue => DateTime.MinValue;

    }
}
