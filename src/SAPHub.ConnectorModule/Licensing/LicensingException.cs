/*
 * Exception type for licensing failures, with the usual message and inner-exception constructors
 * plus the protected one that rebuilds an instance from SerializationInfo.
 */
using System.Runtime.Serialization;

namespace SAPHub.Licensing;

[Serializable]
public class LicensingException : Exception
{
    public LicensingException()
    {
    }

    public LicensingException(string message) : base(message)
    {
    }

    public LicensingException(string message, Exception inner) : base(message, inner)
    {
    }

    protected LicensingException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
