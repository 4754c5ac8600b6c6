namespace beldedor.Services;

/// <summary>Outcome of an online lot lookup.</summary>
public enum CloudLotOutcome { None, Ok, NotFound, Recalled, Forbidden, Unreachable, Other }
