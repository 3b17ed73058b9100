namespace Gardano.Ai;

/// <summary>授权码校验失败，Code 即 gateway 返回的 code。</summary>
public sealed class LicenseException : Exception
{
    /// <summary>
    /// Holds the gateway's code as given, so callers can branch on it.
    /// </summary>
    public string Code { get; }

    public LicenseException(string code, string message) : base(message) => Code = code;
}
