namespace beldedor.Models;

/// <summary>Why a test run ended.</summary>
public enum TestCompletionStatus { Completed, Cancelled, Failed }

public static class TestCompletionStatusExtensions
{
    /// <summary>The value stored in test_records.completion_status ("completed", "cancelled" or "failed").</summary>
    public static string ToDbValue(this TestCompletionStatus status) => status switch
    {
        TestCompletionStatus.Completed => "completed",
        TestCompletionStatus.Cancelled => "cancelled",
        _ => "failed",
    };
}
