namespace beldedor.Resources {
    public static class Common {
        private static global::System.Resources.ResourceManager _manager;

        private static global::System.Resources.ResourceManager Manager {
            get {
                if ((_manager == null)) {
                    _manager = new global::System.Resources.ResourceManager("beldedor.Resources.Common", typeof(Common).Assembly);
                }
                return _manager;
            }
        }

        private static string L(string key) {
            return Manager.GetString(key, CultureState.UiCulture);
        }

        public static string Status_NotConnected { get => L("Status_NotConnected"); }
        public static string Status_Connected { get => L("Status_Connected"); }
        public static string Status_Starting { get => L("Status_Starting"); }
        public static string Status_NotStarted { get => L("Status_NotStarted"); }
        public static string Status_NotInstalled { get => L("Status_NotInstalled"); }
        public static string Status_NotConfigured { get => L("Status_NotConfigured"); }
        public static string Status_NotLoggedIn { get => L("Status_NotLoggedIn"); }
        public static string Status_LogginIn { get => L("Status_LogginIn"); }
        public static string Status_Testing { get => L("Status_Testing"); }
        public static string Status_ConnectFailed { get => L("Status_ConnectFailed"); }
        public static string Option_Cat { get => L("Option_Cat"); }
        public static string Option_Dog { get => L("Option_Dog"); }
        public static string Role_Admin { get => L("Role_Admin"); }
        public static string Role_Operator { get => L("Role_Operator"); }
        public static string License_Remaining { get => L("License_Remaining"); }
        public static string License_NotProvisioned { get => L("License_NotProvisioned"); }
        public static string Sync_NotSynced { get => L("Sync_NotSynced"); }
        public static string Sync_InProgress { get => L("Sync_InProgress"); }
        public static string Sync_ProductsCached { get => L("Sync_ProductsCached"); }
        public static string Sync_ProductsCachedSingle { get => L("Sync_ProductsCachedSingle"); }
        public static string Sync_NotBound { get => L("Sync_NotBound"); }
        public static string Sync_ListFailedStatus { get => L("Sync_ListFailedStatus"); }
        public static string Sync_ProductsStatus { get => L("Sync_ProductsStatus"); }
        public static string Sync_FailedStatus { get => L("Sync_FailedStatus"); }
        public static string AppUpdate_Checking { get => L("AppUpdate_Checking"); }
        public static string AppUpdate_NewVersion { get => L("AppUpdate_NewVersion"); }
        public static string AppUpdate_UpToDate { get => L("AppUpdate_UpToDate"); }
        public static string AppUpdate_BrowserOpened { get => L("AppUpdate_BrowserOpened"); }
        public static string AppUpdate_Title { get => L("AppUpdate_Title"); }
        public static string AppUpdate_Confirm { get => L("AppUpdate_Confirm"); }
        public static string AppUpdate_Later { get => L("AppUpdate_Later"); }
        public static string AppUpdate_NotesHeader { get => L("AppUpdate_NotesHeader"); }
        public static string FirmwareUpdate_Checking { get => L("FirmwareUpdate_Checking"); }
        public static string FirmwareUpdate_NewVersion { get => L("FirmwareUpdate_NewVersion"); }
        public static string FirmwareUpdate_UpToDate { get => L("FirmwareUpdate_UpToDate"); }
        public static string FirmwareUpdate_NoRelease { get => L("FirmwareUpdate_NoRelease"); }
        public static string FirmwareUpdate_CheckFailed { get => L("FirmwareUpdate_CheckFailed"); }
        public static string FirmwareUpdate_Updating { get => L("FirmwareUpdate_Updating"); }
        public static string FirmwareUpdate_Success { get => L("FirmwareUpdate_Success"); }
        public static string FirmwareUpdate_Failed { get => L("FirmwareUpdate_Failed"); }
        public static string RecipeStep_WhiteLightOn { get => L("RecipeStep_WhiteLightOn"); }
        public static string RecipeStep_WhiteLightOff { get => L("RecipeStep_WhiteLightOff"); }
        public static string RecipeStep_UvLight { get => L("RecipeStep_UvLight"); }
        public static string RecipeStep_FilterOn { get => L("RecipeStep_FilterOn"); }
        public static string RecipeStep_FilterOff { get => L("RecipeStep_FilterOff"); }
        public static string RecipeStep_Capture { get => L("RecipeStep_Capture"); }
        public static string RecipeStep_Delay { get => L("RecipeStep_Delay"); }
        public static string RecipeStep_WaitState { get => L("RecipeStep_WaitState"); }
        public static string RecipeStep_Analyze { get => L("RecipeStep_Analyze"); }
        public static string Status_Completed { get => L("Status_Completed"); }
        public static string Status_Cancelled { get => L("Status_Cancelled"); }
        public static string Status_Failed { get => L("Status_Failed"); }
        public static string Status_PendingUpload { get => L("Status_PendingUpload"); }
        public static string Status_UploadAbandoned { get => L("Status_UploadAbandoned"); }
        public static string Status_SyncedToCloud { get => L("Status_SyncedToCloud"); }
        public static string Dialog_Ok { get => L("Dialog_Ok"); }
        public static string Dialog_Yes { get => L("Dialog_Yes"); }
        public static string Dialog_No { get => L("Dialog_No"); }
        public static string Dialog_Cancel { get => L("Dialog_Cancel"); }
        public static string Settings_CloudSiteChecking { get => L("Settings_CloudSiteChecking"); }
        public static string Settings_CloudSiteUnreachable { get => L("Settings_CloudSiteUnreachable"); }
        public static string Settings_CloudSiteUnnamed { get => L("Settings_CloudSiteUnnamed"); }
        public static string Settings_CloudSiteTag { get => L("Settings_CloudSiteTag"); }
        public static string Sync_CalibrationUpdated { get => L("Sync_CalibrationUpdated"); }
        public static string SaveDialog_PdfFilter { get => L("SaveDialog_PdfFilter"); }
        public static string SaveDialog_HtmlFilter { get => L("SaveDialog_HtmlFilter"); }
    }
}
