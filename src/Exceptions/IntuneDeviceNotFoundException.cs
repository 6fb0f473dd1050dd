/*
 * Exception type with no message, offering only a parameterless constructor.
 */
using System;

namespace Mimerex.Service.Exceptions;

internal class IntuneDeviceNotFoundException : Exception
{
    public IntuneDeviceNotFoundException()
    {
    }
}
