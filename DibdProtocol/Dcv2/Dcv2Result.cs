namespace DibdProtocol.Dcv2;

/// <summary>
/// Outcome of one DCV2 call. Success carries <see cref="Value"/>; a failure is either a transfer failure
/// (<see cref="TransportFailed"/>: no answer, timeout) or a refusal (<see cref="Error"/>); an unreadable answer has neither.
/// </summary>
public sealed class Dcv2Result<T>
{
    private Dcv2Result(bool isSuccess, T? value, bool transportFailed, Dcv2Error? error)
    {
        IsSuccess = isSuccess;
        Value = value;
        TransportFailed = transportFailed;
        Error = error;
    }

    public bool IsSuccess { get; }
    public T? Value { get; }
    public bool TransportFailed { get; }
    public Dcv2Error? Error { get; }

    public static Dcv2Result<T> Success(T value) => new(true, value, false, null);
    public static Dcv2Result<T> Failure(Dcv2Error? error) => new(false, default, false, error);
    public static Dcv2Result<T> TransportFailure() => new(false, default, true, null);
}
