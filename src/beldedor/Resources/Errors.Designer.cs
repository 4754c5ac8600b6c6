namespace beldedor.Resources {
    public static class Errors {
        private static global::System.Resources.ResourceManager _manager;

        private static global::System.Resources.ResourceManager Manager {
            get {
                if ((_manager == null)) {
                    _manager = new global::System.Resources.ResourceManager("beldedor.Resources.Errors", typeof(Errors).Assembly);
                }
                return _manager;
            }
        }

        private static string L(string key) {
            return Manager.GetString(key, CultureState.UiCulture);
        }

        public static global::System.Resources.ResourceManager ResourceManager {
            get => Manager;
        }
        public static string Generic_OperationFailed { get => L("Generic_OperationFailed"); }
        public static string Calibration_ConfigNotFound { get => L("Calibration_ConfigNotFound"); }
        public static string Calibration_SignalOutOfRange { get => L("Calibration_SignalOutOfRange"); }
        public static string Calibration_CalculationFailed { get => L("Calibration_CalculationFailed"); }
        public static string Recipe_WhiteLightFailed { get => L("Recipe_WhiteLightFailed"); }
        public static string Recipe_UvLightFailed { get => L("Recipe_UvLightFailed"); }
        public static string Recipe_FilterFailed { get => L("Recipe_FilterFailed"); }
        public static string Recipe_LightFailed { get => L("Recipe_LightFailed"); }
        public static string Recipe_LedFailed { get => L("Recipe_LedFailed"); }
        public static string Recipe_LightsOffFailed { get => L("Recipe_LightsOffFailed"); }
        public static string Recipe_LensFailed { get => L("Recipe_LensFailed"); }
        public static string Recipe_CaptureFailed { get => L("Recipe_CaptureFailed"); }
        public static string Recipe_WaitStateTimeout { get => L("Recipe_WaitStateTimeout"); }
        public static string Recipe_NoImageToAnalyze { get => L("Recipe_NoImageToAnalyze"); }
        public static string Recipe_AnalysisFailed { get => L("Recipe_AnalysisFailed"); }
        public static string Recipe_UnknownAction { get => L("Recipe_UnknownAction"); }
        public static string Recipe_StepFailed { get => L("Recipe_StepFailed"); }
        public static string Recipe_MarkerNotFoundHint { get => L("Recipe_MarkerNotFoundHint"); }
        public static string Recipe_CaptureComplete { get => L("Recipe_CaptureComplete"); }
        public static string Recipe_UserCancelled { get => L("Recipe_UserCancelled"); }
        public static string Recipe_NoStrip { get => L("Recipe_NoStrip"); }
        public static string Recipe_LeaseExhausted { get => L("Recipe_LeaseExhausted"); }
        public static string Recipe_Exception { get => L("Recipe_Exception"); }
        public static string Analysis_ImageNotFound { get => L("Analysis_ImageNotFound"); }
        public static string Analysis_ResponseUnparseable { get => L("Analysis_ResponseUnparseable"); }
        public static string Analysis_ServiceTimeout { get => L("Analysis_ServiceTimeout"); }
        public static string Analysis_ServiceUnavailable { get => L("Analysis_ServiceUnavailable"); }
        public static string Login_EmptyCredentials { get => L("Login_EmptyCredentials"); }
        public static string Login_InvalidCredentials { get => L("Login_InvalidCredentials"); }
        public static string Login_Failed { get => L("Login_Failed"); }
        public static string Cloud_UploadRecordFailed { get => L("Cloud_UploadRecordFailed"); }
        public static string Cloud_UploadImageFailed { get => L("Cloud_UploadImageFailed"); }
        public static string Cloud_UploadTelemetryFailed { get => L("Cloud_UploadTelemetryFailed"); }
        public static string Cloud_ListProductsFailed { get => L("Cloud_ListProductsFailed"); }
        public static string Cloud_GetProductFailed { get => L("Cloud_GetProductFailed"); }
        public static string Cloud_ListProducersFailed { get => L("Cloud_ListProducersFailed"); }
        public static string Cloud_ListAlgoPkgFailed { get => L("Cloud_ListAlgoPkgFailed"); }
        public static string Cloud_DownloadAlgoPkgFailed { get => L("Cloud_DownloadAlgoPkgFailed"); }
        public static string Cloud_SyncUsageFailed { get => L("Cloud_SyncUsageFailed"); }
        public static string Cloud_Cause_NotLoggedIn { get => L("Cloud_Cause_NotLoggedIn"); }
        public static string Cloud_Cause_NotConfigured { get => L("Cloud_Cause_NotConfigured"); }
        public static string Cloud_Cause_Network { get => L("Cloud_Cause_Network"); }
        public static string Cloud_Cause_Timeout { get => L("Cloud_Cause_Timeout"); }
        public static string Cloud_Cause_ParseError { get => L("Cloud_Cause_ParseError"); }
        public static string Cloud_Cause_Unauthorized { get => L("Cloud_Cause_Unauthorized"); }
        public static string Cloud_Cause_HttpError { get => L("Cloud_Cause_HttpError"); }
        public static string Cloud_RoleRejected { get => L("Cloud_RoleRejected"); }
        public static string License_ClockRollback { get => L("License_ClockRollback"); }
        public static string License_DeductFailed { get => L("License_DeductFailed"); }
        public static string License_NoBalance { get => L("License_NoBalance"); }
        public static string License_DeductConcurrency { get => L("License_DeductConcurrency"); }
        public static string ChangePassword_OldIncorrect { get => L("ChangePassword_OldIncorrect"); }
        public static string ChangePassword_NewEmpty { get => L("ChangePassword_NewEmpty"); }
        public static string ChangePassword_NewMismatch { get => L("ChangePassword_NewMismatch"); }
        public static string ChangePassword_SameAsOld { get => L("ChangePassword_SameAsOld"); }
        public static string ChangePassword_Failed { get => L("ChangePassword_Failed"); }
        public static string Login_LockedOut { get => L("Login_LockedOut"); }
    }
}
