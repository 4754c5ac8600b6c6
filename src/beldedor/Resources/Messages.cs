/*
 * Serves the program's localized user-facing texts. Each public property passes its own name, as a
 * string literal, to L. L asks one lazily built ResourceManager for that key in
 * CultureState.UiCulture. No text is stored in this class, so every read is a fresh lookup. After
 * a language switch, the next read returns the new language, while a text a caller already copied
 * keeps the old one. If a key is in no resource set, GetString returns null, and the
 * null-forgiving operator lets that null reach the caller without a warning.
 */
using System.Resources;

namespace beldedor.Resources;

/// <summary>
/// Holds no state except the shared manager, so all properties stay valid for the whole process
/// once the embedded resources are present.
/// </summary>
public static class Messages
{
    /// <summary>
    /// Stays null until the first text is read through Manager, which then stores the built
    /// instance. Nothing ever resets it, so changing culture reuses the same manager rather than
    /// building a new one.
    /// </summary>
    private static ResourceManager? _manager;

    /// <summary>
    /// The base name is the namespace plus ".Messages", here "beldedor.Resources.Messages", and it
    /// must match the embedded resource's manifest name. Moving the class to another namespace
    /// changes that name, and every lookup then fails. Two threads reading the first text at once
    /// may each build a manager, but both are built from the same arguments and return the same
    /// texts.
    /// </summary>
    private static ResourceManager Manager =>
        _manager ?? (_manager = new ResourceManager(
            typeof(Messages).Namespace + ".Messages", typeof(Messages).Assembly));

    /// <summary>
    /// Reads CultureState.UiCulture on each call instead of caching it. This is what lets a culture
    /// change reach the very next lookup. ResourceManager keeps its loaded resource sets per
    /// culture, so after the first read in a culture, later reads do not reload the resources. A
    /// key missing from that culture's set falls back through the parent cultures to the neutral
    /// resources. If UiCulture is null, ResourceManager uses the thread's current UI culture.
    /// </summary>
    private static string L(string key) => Manager.GetString(key, CultureState.UiCulture)!;

    /// <summary>信息（提示框标题）。</summary>
    public static string Caption_Info => L("Caption_Info");

    /// <summary>语言切换保存成功。</summary>
    public static string Language_SwitchSaved => L("Language_SwitchSaved");

    /// <summary>
    /// Each key string must equal the resource entry name exactly. With ResourceManager's default
    /// settings, case counts, so "a7advice_title" would not find this entry. If a property is
    /// renamed, its literal must stay unchanged unless the resource files are renamed too.
    /// </summary>
    public static string A7Advice_Title => L("A7Advice_Title");
    public static string A7Advice_Hint => L("A7Advice_Hint");
    public static string A7Advice_Empty => L("A7Advice_Empty");
    public static string A7Advice_TooLong => L("A7Advice_TooLong");
    /// <summary>
    /// Empty, TooLong and Invalid are three separate entries, so each validation outcome can carry
    /// its own wording. Choosing which one to show is up to the calling code, not this property.
    /// </summary>
    public static string A7Advice_Invalid => L("A7Advice_Invalid");
    public static string A7Advice_Confirm => L("A7Advice_Confirm");
    /// <summary>
    /// A7Advice_Cancel and A7Rev_Cancel below are distinct keys. Each language can word the two
    /// buttons differently, and both entries must exist in the resource files.
    /// </summary>
    public static string A7Advice_Cancel => L("A7Advice_Cancel");
    public static string A7Field_TooLong => L("A7Field_TooLong");
    public static string A7BadDate => L("A7BadDate");
    public static string A7_QaFailed => L("A7_QaFailed");
    public static string A7_Timeout => L("A7_Timeout");
    public static string A7_NavigateFailed => L("A7_NavigateFailed");
    public static string A7_PrintFailed => L("A7_PrintFailed");
    public static string A7_NoRuntime => L("A7_NoRuntime");
    /// <summary>
    /// A7Export_NoRecord and Export_NoRecord further down look up different entries. Editing one
    /// text leaves the other unchanged.
    /// </summary>
    public static string A7Export_NoRecord => L("A7Export_NoRecord");

    /// <summary>
    /// Returns the raw resource text with no formatting applied. Some summaries in this class show
    /// placeholders, for example Firmware_Found and Pkg_IdInvalid with {0}. Callers must fill such
    /// placeholders themselves, for instance with string.Format, and must pass as many arguments as
    /// the text in each language expects.
    /// </summary>
    public static string A7Rev_Title => L("A7Rev_Title");
    public static string A7Rev_Position => L("A7Rev_Position");
    public static string A7Rev_Allergen => L("A7Rev_Allergen");
    public static string A7Rev_Au => L("A7Rev_Au");
    public static string A7Rev_OriginalGrade => L("A7Rev_OriginalGrade");
    public static string A7Rev_CurrentGrade => L("A7Rev_CurrentGrade");
    public static string A7Rev_NewGrade => L("A7Rev_NewGrade");
    public static string A7Rev_Reason => L("A7Rev_Reason");
    /// <summary>
    /// ReasonRequired and ReasonTooLong come from separate entries. A caller can therefore tell an
    /// empty reason apart from an overlong one in the message it shows.
    /// </summary>
    public static string A7Rev_ReasonRequired => L("A7Rev_ReasonRequired");
    public static string A7Rev_ReasonTooLong => L("A7Rev_ReasonTooLong");
    public static string A7Rev_GradeUnchanged => L("A7Rev_GradeUnchanged");
    public static string A7Rev_Save => L("A7Rev_Save");
    public static string A7Rev_Cancel => L("A7Rev_Cancel");
    public static string A7Rev_Conflict => L("A7Rev_Conflict");
    /// <summary>
    /// Like every property here, this returns only the stored text. Any count the wording refers to
    /// has to be inserted by the caller.
    /// </summary>
    public static string A7Rev_RevisedCount => L("A7Rev_RevisedCount");
    public static string A7Rev_ClickHint => L("A7Rev_ClickHint");

    /// <summary>
    /// The order of properties has no effect on lookup. Each getter resolves its key on its own, so
    /// entries can be regrouped freely.
    /// </summary>
    public static string AppUpdate_Found => L("AppUpdate_Found");
    public static string Calib_ImportFailed => L("Calib_ImportFailed");
    public static string Calib_ImportSuccess => L("Calib_ImportSuccess");
    /// <summary>算法未配置（标题）。</summary>
    public static string Caption_AlgoNotConfigured => L("Caption_AlgoNotConfigured");
    /// <summary>版本更新（标题）。</summary>
    public static string Caption_AppUpdate => L("Caption_AppUpdate");
    /// <summary>采集失败（标题）。</summary>
    public static string Caption_CaptureFailed => L("Caption_CaptureFailed");
    /// <summary>错误（标题）。</summary>
    public static string Caption_Error => L("Caption_Error");
    /// <summary>固件（标题）。</summary>
    public static string Caption_Firmware => L("Caption_Firmware");
    /// <summary>授权同步（标题）。</summary>
    public static string Caption_LicenseSync => L("Caption_LicenseSync");
    /// <summary>检测次数已用完（标题）。</summary>
    public static string Caption_NoQuota => L("Caption_NoQuota");
    /// <summary>产品包 PoC（标题）。</summary>
    public static string Caption_PkgPoc => L("Caption_PkgPoc");
    /// <summary>产品库同步（标题）。</summary>
    public static string Caption_ProductSync => L("Caption_ProductSync");
    /// <summary>未配置服务器。</summary>
    public static string Cloud_ServerRequired => L("Cloud_ServerRequired");
    /// <summary>检测算法未配置。</summary>
    public static string Detection_AlgoNotConfigured => L("Detection_AlgoNotConfigured");
    /// <summary>试片分析完成。</summary>
    public static string Detection_AnalysisComplete => L("Detection_AnalysisComplete");
    /// <summary>试片分析失败。</summary>
    public static string Detection_AnalysisFailed => L("Detection_AnalysisFailed");
    /// <summary>试片采集完成。</summary>
    public static string Detection_CaptureComplete => L("Detection_CaptureComplete");
    /// <summary>设备未连接。</summary>
    public static string Detection_DeviceNotConnected => L("Detection_DeviceNotConnected");
    /// <summary>方案配方未配置（产品无 DeviationLimits）。</summary>
    public static string Detection_NoRecipeSteps => L("Detection_NoRecipeSteps");
    /// <summary>
    /// These five locked states each map to their own entry. The code that detects the lock state
    /// decides which one is read, so adding a new state needs both a property here and a matching
    /// entry in every resource file that should translate it.
    /// </summary>
    public static string License_LockedNotProvisioned => L("License_LockedNotProvisioned");
    public static string License_LockedClockRollback => L("License_LockedClockRollback");
    public static string License_LockedTampered => L("License_LockedTampered");
    public static string License_LockedSyncExpired => L("License_LockedSyncExpired");
    /// <summary>
    /// Like the others, this returns null rather than throwing when the key is absent from every
    /// culture, including the neutral resources.
    /// </summary>
    public static string License_LockedOfflineLimit => L("License_LockedOfflineLimit");
    /// <summary>会话已过期。</summary>
    public static string Cloud_SessionExpired => L("Cloud_SessionExpired");
    /// <summary>使用次数已用完。</summary>
    public static string Detection_NoQuota => L("Detection_NoQuota");
    /// <summary>
    /// The User_ texts come in outcome sets, such as Added and AddFailed or ResetDone and
    /// ResetFailed. The caller picks the entry that matches the result of its operation.
    /// </summary>
    public static string User_NotAdmin => L("User_NotAdmin");
    public static string User_AddInvalid => L("User_AddInvalid");
    public static string User_Added => L("User_Added");
    public static string User_AddFailed => L("User_AddFailed");
    /// <summary>
    /// A confirmation text only supplies the wording. Asking the user and acting on the answer
    /// happen in the calling code.
    /// </summary>
    public static string User_DeleteConfirm => L("User_DeleteConfirm");
    public static string User_Deleted => L("User_Deleted");
    public static string User_CannotDeleteSelf => L("User_CannotDeleteSelf");
    public static string User_CannotDeleteAdmin => L("User_CannotDeleteAdmin");
    public static string User_ResetInvalid => L("User_ResetInvalid");
    public static string User_ResetDone => L("User_ResetDone");
    public static string User_ResetFailed => L("User_ResetFailed");
    /// <summary>
    /// Export_NoRecord sits apart from the A7 group but resolves the same way, through L and the
    /// current UiCulture.
    /// </summary>
    public static string Export_NoRecord => L("Export_NoRecord");
    /// <summary>试条与方案不匹配（标题）。</summary>
    public static string Detection_StripMismatch => L("Detection_StripMismatch");
    /// <summary>请先选择算法测试图片。</summary>
    public static string Detection_SelectImage => L("Detection_SelectImage");
    /// <summary>请先选择产品。</summary>
    public static string Detection_SelectProduct => L("Detection_SelectProduct");
    /// <summary>检测批次号未填写。</summary>
    public static string Lot_Required => L("Lot_Required");
    /// <summary>检测批次号格式非法。</summary>
    public static string Lot_FormatInvalid => L("Lot_FormatInvalid");
    /// <summary>本地批次核验缓存未命中（含防回滚状态丢失）。</summary>
    public static string Lot_NotCached => L("Lot_NotCached");
    /// <summary>云端批次库未找到。</summary>
    public static string Lot_NotFound => L("Lot_NotFound");
    /// <summary>批次已召回。</summary>
    public static string Lot_Recalled => L("Lot_Recalled");
    /// <summary>批次缓存失效且离线超限。</summary>
    public static string Lot_OfflineExceeded => L("Lot_OfflineExceeded");
    /// <summary>批次越权（用户无权使用该批号）。</summary>
    public static string Lot_Forbidden => L("Lot_Forbidden");
    /// <summary>批次缓存签名无效。</summary>
    public static string Lot_SignatureInvalid => L("Lot_SignatureInvalid");
    /// <summary>批次所属检测类型不适合本客户端。</summary>
    public static string Lot_DetectionTypeUnsupported => L("Lot_DetectionTypeUnsupported");
    /// <summary>批次校验异常。</summary>
    public static string Lot_UnknownError => L("Lot_UnknownError");
    /// <summary>批次校验失败（弹窗标题）。</summary>
    public static string Caption_LotError => L("Caption_LotError");
    /// <summary>图像文件筛选（OpenFileDialog）。</summary>
    public static string Dialog_ImageFilter => L("Dialog_ImageFilter");
    /// <summary>导入 OVCAL（对话框标题）。</summary>
    public static string Dialog_ImportOvcal => L("Dialog_ImportOvcal");
    /// <summary>OVCAL 文件筛选。</summary>
    public static string Dialog_OvcalFilter => L("Dialog_OvcalFilter");
    /// <summary>选择图像（对话框标题）。</summary>
    public static string Dialog_SelectImage => L("Dialog_SelectImage");
    /// <summary>设备发现失败。</summary>
    public static string Discovery_Failed => L("Discovery_Failed");
    /// <summary>未发现设备。</summary>
    public static string Discovery_NoneFound => L("Discovery_NoneFound");
    /// <summary>未预期的异常导致程序即将退出</summary>
    public static string FatalException_Body => L("FatalException_Body");
    /// <summary>设备未连接。</summary>
    public static string Firmware_DeviceNotConnected => L("Firmware_DeviceNotConnected");
    /// <summary>发现 {0} 个可升级设备，请逐台确认。</summary>
    public static string Firmware_Found => L("Firmware_Found");
    /// <summary>当前未登录账号，无法同步授权。</summary>
    public static string License_LoginRequired => L("License_LoginRequired");
    /// <summary>授权已同步，当前为最新策略。</summary>
    public static string License_SyncComplete => L("License_SyncComplete");
    /// <summary>授权同步失败。</summary>
    public static string License_SyncFailed => L("License_SyncFailed");
    /// <summary>登录异常。</summary>
    public static string Login_Exception => L("Login_Exception");
    /// <summary>解密失败，可能误选了主集合或 CodesDevId 不匹配。</summary>
    public static string Pkg_DecryptFailed => L("Pkg_DecryptFailed");
    /// <summary>解密成功，产品包已导入。</summary>
    public static string Pkg_DecryptSuccess => L("Pkg_DecryptSuccess");
    /// <summary>自动获取设备 ID 失败：{0}</summary>
    public static string Pkg_IdInvalid => L("Pkg_IdInvalid");
    /// <summary>目录内未发现 .codes 文件。</summary>
    public static string Pkg_NoneFound => L("Pkg_NoneFound");
    /// <summary>设置保存成功。</summary>
    public static string Settings_Saved => L("Settings_Saved");
    /// <summary>启动失败</summary>
    public static string StartupFailed_Body => L("StartupFailed_Body");
    /// <summary>WebShell 初始化失败。</summary>
    public static string WebShell_InitFailed_Body => L("WebShell_InitFailed_Body");
    /// <summary>同步失败。</summary>
    public static string Sync_Failed => L("Sync_Failed");
    /// <summary>拉取产品列表失败。</summary>
    public static string Sync_ListFailed => L("Sync_ListFailed");
    /// <summary>当前未登录账号，无法同步产品。</summary>
    public static string Sync_LoginRequired => L("Sync_LoginRequired");
    /// <summary>未登录云端账号，无法下载。</summary>
    public static string Sync_LoginRequiredCloud => L("Sync_LoginRequiredCloud");
    /// <summary>本地产品已是最新，无需同步。</summary>
    public static string Sync_ProductsComplete => L("Sync_ProductsComplete");
    /// <summary>
    /// These Sync_ keys have no summary, so the only source of their wording is the resource files
    /// themselves. A missing neutral entry produces null for them as for any other key.
    /// </summary>
    public static string Sync_DeviceNotFound => L("Sync_DeviceNotFound");
    public static string Sync_DeviceNotClaimed => L("Sync_DeviceNotClaimed");
    public static string Sync_MainProductNotSet => L("Sync_MainProductNotSet");
    public static string Sync_MainProductInactive => L("Sync_MainProductInactive");
    public static string Sync_DeviceSerialNotConfigured => L("Sync_DeviceSerialNotConfigured");
    /// <summary>
    /// DeviceBindingFailed is a separate entry from DeviceNotFound and DeviceNotClaimed above. Each
    /// sync failure the caller tells apart can therefore show its own text.
    /// </summary>
    public static string Sync_DeviceBindingFailed => L("Sync_DeviceBindingFailed");
    /// <summary>未预期的异常已被记录，程序仍可继续运行</summary>
    public static string UnhandledException_Body => L("UnhandledException_Body");
    /// <summary>补偿同步成功。</summary>
    public static string Unbilled_RetrySuccess => L("Unbilled_RetrySuccess");
    /// <summary>补偿同步失败。</summary>
    public static string Unbilled_RetryFailed => L("Unbilled_RetryFailed");
    /// <summary>报告导出失败。</summary>
    public static string Export_ReportFailed => L("Export_ReportFailed");
    /// <summary>狗检报告模板缺失（标题）。</summary>
    public static string DogReport_TemplateMissing => L("DogReport_TemplateMissing");
    /// <summary>重复批条码确认（标题）。</summary>
    public static string BarcodeDuplicate_Title => L("BarcodeDuplicate_Title");
    /// <summary>本次批条码已出现在近期记录中。</summary>
    public static string BarcodeDuplicate_Body => L("BarcodeDuplicate_Body");
}
