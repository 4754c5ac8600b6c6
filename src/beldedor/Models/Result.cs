namespace beldedor.Models;

/// <summary>
/// Outcome of a service call. Error is operator-facing text; ErrorKey is a fixed key that stays
/// the same across languages. Fail(key) carries only the key, so Error stays null.
/// </summary>
public class Result
{
    public bool IsSuccess { get; protected init; }
    public string? Error { get; protected init; }
    public string? ErrorKey { get; protected init; }
    public Exception? Exception { get; protected init; }

    public static Result Ok() => new() { IsSuccess = true };
    public static Result Fail(string errorKey, Exception? exception = null) =>
        new() { ErrorKey = errorKey, Exception = exception };
    public static Result Fail(string error, string? errorKey, Exception? exception) =>
        new() { Error = error, ErrorKey = errorKey, Exception = exception };
}

/// <summary>Result carrying a value on success (default on failure).</summary>
public class Result<T> : Result
{
    public T Value { get; private init; } = default!;

    public static Result<T> Ok(T value) => new() { IsSuccess = true, Value = value };
    public static new Result<T> Fail(string errorKey, Exception? exception = null) =>
        new() { ErrorKey = errorKey, Exception = exception };
    public static new Result<T> Fail(string error, string? errorKey, Exception? exception) =>
        new() { Error = error, ErrorKey = errorKey, Exception = exception };
}
