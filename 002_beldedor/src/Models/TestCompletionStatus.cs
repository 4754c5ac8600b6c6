namespace beldedor.Models;

/// <summary>Why a test run ended.</summary>
public enum TestCompletionStatus { Completed, Cancelled, Failed }
