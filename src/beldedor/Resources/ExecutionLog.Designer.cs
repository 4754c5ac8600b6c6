namespace beldedor.Resources {
    public static class ExecutionLog {
        private static global::System.Resources.ResourceManager _manager;

        private static global::System.Resources.ResourceManager Manager {
            get {
                if ((_manager == null)) {
                    _manager = new global::System.Resources.ResourceManager("beldedor.Resources.ExecutionLog", typeof(ExecutionLog).Assembly);
                }
                return _manager;
            }
        }

        private static string L(string key) {
            return Manager.GetString(key, CultureState.UiCulture);
        }

        public static string Recipe_NoAlgorithmType { get => L("Recipe_NoAlgorithmType"); }
        public static string Recipe_StepProgress { get => L("Recipe_StepProgress"); }
        public static string Recipe_StepFailed { get => L("Recipe_StepFailed"); }
        public static string Recipe_CaptureComplete { get => L("Recipe_CaptureComplete"); }
        public static string Recipe_CaptureAllComplete { get => L("Recipe_CaptureAllComplete"); }
        public static string Recipe_UserCancelled { get => L("Recipe_UserCancelled"); }
        public static string Recipe_Exception { get => L("Recipe_Exception"); }
        public static string Recipe_AnalyzingImage { get => L("Recipe_AnalyzingImage"); }
        public static string Recipe_ConcentrationDone { get => L("Recipe_ConcentrationDone"); }
        public static string Recipe_NoCalibration { get => L("Recipe_NoCalibration"); }
        public static string Recipe_AnalysisDone { get => L("Recipe_AnalysisDone"); }
        public static string Recipe_AnalysisFailed { get => L("Recipe_AnalysisFailed"); }
        public static string Cloud_LoginFailed { get => L("Cloud_LoginFailed"); }
        public static string Cloud_UploadRecordFailed { get => L("Cloud_UploadRecordFailed"); }
        public static string Cloud_UploadImageFailed { get => L("Cloud_UploadImageFailed"); }
        public static string Cloud_UploadTelemetryFailed { get => L("Cloud_UploadTelemetryFailed"); }
        public static string Cloud_ListProductsFailed { get => L("Cloud_ListProductsFailed"); }
        public static string Cloud_GetLotFailed { get => L("Cloud_GetLotFailed"); }
        public static string Cloud_ValidateLotFailed { get => L("Cloud_ValidateLotFailed"); }
        public static string Cloud_ListProductsError { get => L("Cloud_ListProductsError"); }
        public static string Cloud_GetProductFailed { get => L("Cloud_GetProductFailed"); }
        public static string Cloud_GetProductError { get => L("Cloud_GetProductError"); }
        public static string Cloud_ListProducersFailed { get => L("Cloud_ListProducersFailed"); }
        public static string Cloud_ListProducersError { get => L("Cloud_ListProducersError"); }
        public static string Cloud_SyncUsageFailed { get => L("Cloud_SyncUsageFailed"); }
        public static string Cloud_SyncUsageError { get => L("Cloud_SyncUsageError"); }
        public static string Cloud_RegisterDeviceError { get => L("Cloud_RegisterDeviceError"); }
        public static string Cloud_ListAlgoPkgError { get => L("Cloud_ListAlgoPkgError"); }
        public static string Cloud_DownloadAlgoPkgFailed { get => L("Cloud_DownloadAlgoPkgFailed"); }
        public static string Cloud_DownloadAlgoPkgError { get => L("Cloud_DownloadAlgoPkgError"); }
        public static string Firmware_CheckFailed { get => L("Firmware_CheckFailed"); }
        public static string Firmware_Downloading { get => L("Firmware_Downloading"); }
        public static string Firmware_DownloadDone { get => L("Firmware_DownloadDone"); }
        public static string Firmware_Md5Mismatch { get => L("Firmware_Md5Mismatch"); }
        public static string Firmware_PushSuccess { get => L("Firmware_PushSuccess"); }
        public static string Firmware_Upgraded { get => L("Firmware_Upgraded"); }
        public static string Firmware_RebootTimeout { get => L("Firmware_RebootTimeout"); }
        public static string Firmware_PushFailed { get => L("Firmware_PushFailed"); }
        public static string Firmware_Cancelled { get => L("Firmware_Cancelled"); }
        public static string Firmware_UpdateFailed { get => L("Firmware_UpdateFailed"); }
        public static string Local_ImageMode { get => L("Local_ImageMode"); }
        public static string Local_UsingAlgorithm { get => L("Local_UsingAlgorithm"); }
        public static string Local_Analyzing { get => L("Local_Analyzing"); }
        public static string Local_StripMismatch { get => L("Local_StripMismatch"); }
        public static string Local_AnalysisDone { get => L("Local_AnalysisDone"); }
        public static string Local_ConcentrationDone { get => L("Local_ConcentrationDone"); }
        public static string Local_AnalysisFailed { get => L("Local_AnalysisFailed"); }
        public static string Sync_Failed { get => L("Sync_Failed"); }
        public static string Sync_ImageMissingLocal { get => L("Sync_ImageMissingLocal"); }
        public static string Sync_RecordsRejected { get => L("Sync_RecordsRejected"); }
        public static string AppUpdate_CheckFailed { get => L("AppUpdate_CheckFailed"); }
        public static string AppUpdate_StartFailed { get => L("AppUpdate_StartFailed"); }
        public static string Cleanup_Done { get => L("Cleanup_Done"); }
        public static string Cleanup_Failed { get => L("Cleanup_Failed"); }
        public static string Analysis_Timeout { get => L("Analysis_Timeout"); }
        public static string Analysis_Unavailable { get => L("Analysis_Unavailable"); }
        public static string Analysis_Error { get => L("Analysis_Error"); }
        public static string Exec_QrLotMismatch { get => L("Exec_QrLotMismatch"); }
        public static string Exec_QrLotRecognized { get => L("Exec_QrLotRecognized"); }
        public static string Recipe_BarcodeFound { get => L("Recipe_BarcodeFound"); }
        public static string Recipe_BarcodeDuplicate { get => L("Recipe_BarcodeDuplicate"); }
    }
}
