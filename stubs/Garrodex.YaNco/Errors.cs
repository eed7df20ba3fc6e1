// Stand-in replacement for Garrodex.YaNco: written from this project's callers only; RFC return codes and errors.
using LanguageExt.Common;

namespace Garrodex.YaNco;

/// <summary>RFC return codes (numbered as the SAP NW RFC SDK numbers them).</summary>
public enum RfcRc
{
    RFC_OK = 0,
    RFC_COMMUNICATION_FAILURE = 1,
    RFC_ABAP_EXCEPTION = 5,
    RFC_INVALID_HANDLE = 13,
    RFC_EXTERNAL_FAILURE = 15,
    RFC_EXECUTED = 16,
    RFC_NOT_FOUND = 17,
    RFC_INVALID_PARAMETER = 20,
    RFC_CONVERSION_FAILURE = 22
}

/// <summary>Error details as the RFC layer reports them; Key is the return code's name.</summary>
public record RfcErrorInfo(RfcRc Code, string Key, string Message)
{
    /// <summary>Creates an RfcError. RfcError's Error property hides this name for instance access only.</summary>
    public static RfcError Error(string message, RfcRc code) => new(code, message);
}

/// <summary>The error of a failed RFC operation; converts to a LanguageExt Error with the same message.</summary>
public record RfcError : RfcErrorInfo
{
    public RfcError(RfcRc code, string message) : base(code, code.ToString(), message) { }

    public new Error Error => LanguageExt.Common.Error.New((int)Code, Message);

    public static implicit operator Error(RfcError error) => error.Error;

    internal static RfcError From(Error error) => error is null ? null
        : new(Enum.IsDefined(typeof(RfcRc), error.Code) && error.Code != 0 ? (RfcRc)error.Code : RfcRc.RFC_EXTERNAL_FAILURE, error.Message);

    public override string ToString() => $"{Key}: {Message}";
}
