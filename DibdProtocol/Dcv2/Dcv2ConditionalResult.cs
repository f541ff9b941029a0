namespace DibdProtocol.Dcv2;

/// <summary>Answer to a conditional GET: <see cref="NotModified"/> (304, no body) or the new <see cref="Result"/>.</summary>
public sealed record Dcv2ConditionalResult<T>(bool NotModified, T? Result)
{
    public static Dcv2ConditionalResult<T> Unchanged() => new(true, default);
    public static Dcv2ConditionalResult<T> Changed(T result) => new(false, result);
}
