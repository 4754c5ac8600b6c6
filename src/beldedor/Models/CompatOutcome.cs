/*
 * Declares the three outcomes a check can have: Ok, Unsupported or CheckFailed.
 */
namespace beldedor.Models;

public enum CompatOutcome { Ok, Unsupported, CheckFailed }
