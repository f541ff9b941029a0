/*
 * Success-or-error return values: Result<T> carries a value on success, while Result carries only
 * the flag, and both expose an error message on failure. The constructors are private, so
 * instances come only from the Success and Failure factories.
 */
namespace DalnoDex.Desktop.Helpers;

/// <summary>
/// 결과 제네릭 타입
/// </summary>
public class Result<T>
{
    public bool IsSuccess { get; }
    public T? Value { get; }
    public string? Error { get; }

    private Result(bool success, T? value, string? error)
    {
        IsSuccess = success;
        Value = value;
        Error = error;
    }

    public static Result<T> Success(T value) => new(true, value, null);
    /// <summary>
    /// On failure, Value is default(T).
    /// </summary>
    public static Result<T> Failure(string error) => new(false, default, error);
}

/// <summary>
/// 결과 비값 타입 (void 대체)
/// </summary>
public class Result
{
    public bool IsSuccess { get; }
    public string? Error { get; }

    private Result(bool success, string? error)
    {
        IsSuccess = success;
        Error = error;
    }

    public static Result Success() => new(true, null);
    public static Result Failure(string error) => new(false, error);
}
