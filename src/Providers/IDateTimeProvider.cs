/*
 * Abstraction over current date and time values, implemented by the registered
 * SystemDateTimeProvider.
 */
using System;

namespace Mimerex.Service.Providers;

public interface IDateTimeProvider
{
    DateTime Now { get; }
    DateTime Today { get; }
    DateTime UtcNow { get; }
    DateTime MinValue { get; }
}
