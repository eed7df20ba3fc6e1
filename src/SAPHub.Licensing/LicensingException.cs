/*
 * Exception type for licensing failures, with the usual constructor set, including the one used
 * for serialization.
 */
using System;
using System.Runtime.Serialization;

namespace SAPHub.Licensing;

[Serializable]
public class LicensingException : Exception
{
    public LicensingException()
    {
    }

    /// <summary>
    /// Carries the activation failure text, for example when no more licenses remain.
    /// </summary>
    public LicensingException(string message)
        : base(message)
    {
    }

    public LicensingException(string message, Exception inner)
        : base(message, inner)
    {
    }

    protected LicensingException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
    }
}
