/*
 * Data holders for a detection recipe run: one StepResult per step is collected in
 * RecipeResult.StepResults, alongside overall success, error text and key, and record details.
 */
namespace beldedor.Services;

using System;
using System.Collections.Generic;

/// <summary>单个步骤的执行结果。</summary>
public class StepResult
{
    public int StepId { get; set; }
    public string StepName { get; set; } = "";
    public bool IsSuccess { get; set; }
    public string? Error { get; set; }
    public string? ErrorKey { get; set; }
    /// <summary>Device-side captured file path for the step's detection sample.</summary>
    public string? CapturedFilePath { get; set; }
    public Exception? Exception { get; set; }
}

/// <summary>检测配方的执行结果。</summary>
public class RecipeResult
{
    public List<StepResult> StepResults { get; set; } = new();
    public bool IsSuccess { get; set; }
    /// <summary>
    /// Unlike StepResult.Error, this starts as an empty string rather than null.
    /// </summary>
    public string Error { get; set; } = "";
    public string? ErrorKey { get; set; }
    public Exception? Exception { get; set; }
    /// <summary>单产品检测记录 id。</summary>
    public int? RecordId { get; set; }
    /// <summary>条码重复，未再入库。</summary>
    public bool BarcodeDuplicate { get; set; }
    public string? Barcode { get; set; }
    /// <summary>是否扣减（默认 true）。</summary>
    public bool ShouldDeduct { get; set; } = true;
}
