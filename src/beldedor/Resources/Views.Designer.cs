namespace beldedor.Resources {
    /// <summary>
    ///   一个强类型的资源类，用于查找本地化的字符串等。
    /// </summary>
    public static class Views {
        
        private static global::System.Resources.ResourceManager? _manager;

        private static global::System.Resources.ResourceManager Manager {
            get {
                return _manager ?? (_manager = new global::System.Resources.ResourceManager("beldedor.Resources.Views", typeof(Views).Assembly));
            }
        }

        private static string L(string key) {
            return Manager.GetString(key, CultureState.UiCulture);
        }

        /// <summary>
        ///   查找类似 酶联免疫（ELISA）项目管理系统终端 的本地化字符串。
        /// </summary>
        public static string MainWindow_AppSubtitle {
            get {
                return L("MainWindow_AppSubtitle");
            }
        }
        
        /// <summary>
        ///   查找类似 beldedor 智检终端 的本地化字符串。
        /// </summary>
        public static string App_MainWindowTitle {
            get {
                return L("App_MainWindowTitle");
            }
        }

        /// <summary>
        ///  查找类似 beldedor 智检终端 - 登录 的本地化字符串。
        /// </summary>
        public static string App_LoginTitle {
            get {
                return L("App_LoginTitle");
            }
        }
        
        /// <summary>
        ///   查找类似 退出登录 的本地化字符串。
        /// </summary>
        public static string MainWindow_LogoutButton {
            get {
                return L("MainWindow_LogoutButton");
            }
        }
        
        /// <summary>
        ///   查找类似 首页 的本地化字符串。
        /// </summary>
        public static string MainWindow_HomeNav {
            get {
                return L("MainWindow_HomeNav");
            }
        }
        
        /// <summary>
        ///   查找类似 项目 的本地化字符串。
        /// </summary>
        public static string MainWindow_DetectionNav {
            get {
                return L("MainWindow_DetectionNav");
            }
        }
        
        /// <summary>
        ///   查找类似 产品 的本地化字符串。
        /// </summary>
        public static string MainWindow_TestTypeNav {
            get {
                return L("MainWindow_TestTypeNav");
            }
        }
        
        /// <summary>
        ///   查找类似 记录 的本地化字符串。
        /// </summary>
        public static string MainWindow_RecordsNav {
            get {
                return L("MainWindow_RecordsNav");
            }
        }

        /// <summary>
        ///   查找类似 未计费 的本地化字符串。
        /// </summary>
        public static string MainWindow_UnbilledNav {
            get {
                return L("MainWindow_UnbilledNav");
            }
        }

        /// <summary>
        ///   查找类似 未计费记录 的本地化字符串。
        /// </summary>
        public static string MainWindow_UnbilledHeader {
            get {
                return L("MainWindow_UnbilledHeader");
            }
        }

        /// <summary>
        ///   查找类似 重试 的本地化字符串。
        /// </summary>
        public static string MainWindow_UnbilledRetryColumnHeader {
            get {
                return L("MainWindow_UnbilledRetryColumnHeader");
            }
        }

        /// <summary>
        ///   查找类似 重试 的本地化字符串。
        /// </summary>
        public static string MainWindow_UnbilledRetryButton {
            get {
                return L("MainWindow_UnbilledRetryButton");
            }
        }

        /// <summary>
        ///   查找类似 刷新 的本地化字符串。
        /// </summary>
        public static string MainWindow_UnbilledRefreshButton {
            get {
                return L("MainWindow_UnbilledRefreshButton");
            }
        }

        /// <summary>
        ///   查找类似 全部重试 的本地化字符串。
        /// </summary>
        public static string MainWindow_UnbilledRetryAllButton {
            get {
                return L("MainWindow_UnbilledRetryAllButton");
            }
        }

        /// <summary>
        ///   查找类似 暂无未计费记录 的本地化字符串。
        /// </summary>
        public static string MainWindow_UnbilledEmpty {
            get {
                return L("MainWindow_UnbilledEmpty");
            }
        }
        
        /// <summary>
        ///   查找类似 设置 的本地化字符串。
        /// </summary>
        public static string MainWindow_SettingsNav {
            get {
                return L("MainWindow_SettingsNav");
            }
        }
        
        /// <summary>
        ///   查找类似 项目信息 的本地化字符串。
        /// </summary>
        public static string MainWindow_DetectionInfoHeader {
            get {
                return L("MainWindow_DetectionInfoHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 项目名称： 的本地化字符串。
        /// </summary>
        public static string MainWindow_DetectionNameLabel {
            get {
                return L("MainWindow_DetectionNameLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 项目类型： 的本地化字符串。
        /// </summary>
        public static string MainWindow_DetectionTypeLabel {
            get {
                return L("MainWindow_DetectionTypeLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 样本批号： 的本地化字符串。
        /// </summary>
        public static string MainWindow_LotNoLabel {
            get {
                return L("MainWindow_LotNoLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 宠物名称： 的本地化字符串。
        /// </summary>
        public static string MainWindow_PetNameLabel {
            get {
                return L("MainWindow_PetNameLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 宠物描述： 的本地化字符串。
        /// </summary>
        public static string MainWindow_PetDescriptionLabel {
            get {
                return L("MainWindow_PetDescriptionLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 医院名称： 的本地化字符串。
        /// </summary>
        public static string MainWindow_HospitalNameLabel {
            get {
                return L("MainWindow_HospitalNameLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 医生姓名： 的本地化字符串。
        /// </summary>
        public static string MainWindow_DoctorNameLabel {
            get {
                return L("MainWindow_DoctorNameLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 手机号码： 的本地化字符串。
        /// </summary>
        public static string MainWindow_PhoneNumberLabel {
            get {
                return L("MainWindow_PhoneNumberLabel");
            }
        }
        
        public static string MainWindow_ImageSourceLabel {
            get {
                return L("MainWindow_ImageSourceLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 本地上传 的本地化字符串。
        /// </summary>
        public static string MainWindow_LocalUploadOption {
            get {
                return L("MainWindow_LocalUploadOption");
            }
        }
        
        /// <summary>
        ///   查找类似 设备获取 的本地化字符串。
        /// </summary>
        public static string MainWindow_DeviceAcquireOption {
            get {
                return L("MainWindow_DeviceAcquireOption");
            }
        }
        
        /// <summary>
        ///   查找类似 图像路径： 的本地化字符串。
        /// </summary>
        public static string MainWindow_ImagePathLabel {
            get {
                return L("MainWindow_ImagePathLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 浏览 的本地化字符串。
        /// </summary>
        public static string MainWindow_BrowseButton {
            get {
                return L("MainWindow_BrowseButton");
            }
        }
        
        /// <summary>
        ///   查找类似 设备地址： 的本地化字符串。
        /// </summary>
        public static string MainWindow_DeviceAddressLabel {
            get {
                return L("MainWindow_DeviceAddressLabel");
            }
        }

        /// <summary>
        ///   查找类似 搜索 的本地化字符串。
        /// </summary>
        public static string MainWindow_SearchButton {
            get {
                return L("MainWindow_SearchButton");
            }
        }
        
        /// <summary>
        ///   查找类似 开始检测 的本地化字符串。
        /// </summary>
        public static string MainWindow_StartDetectionButton {
            get {
                return L("MainWindow_StartDetectionButton");
            }
        }
        
        /// <summary>
        ///   查找类似 检测结果 的本地化字符串。
        /// </summary>
        public static string MainWindow_DetectionResultHeader {
            get {
                return L("MainWindow_DetectionResultHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 暂无检测结果 的本地化字符串。
        /// </summary>
        public static string MainWindow_NoResultPlaceholder {
            get {
                return L("MainWindow_NoResultPlaceholder");
            }
        }
        
        /// <summary>
        ///   查找类似 项目： 的本地化字符串。
        /// </summary>
        public static string MainWindow_ProductLabel {
            get {
                return L("MainWindow_ProductLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 时间： 的本地化字符串。
        /// </summary>
        public static string MainWindow_TimeLabel {
            get {
                return L("MainWindow_TimeLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 处理时间： 的本地化字符串。
        /// </summary>
        public static string MainWindow_DurationLabel {
            get {
                return L("MainWindow_DurationLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 ms 的本地化字符串。
        /// </summary>
        public static string MainWindow_DurationUnitMs {
            get {
                return L("MainWindow_DurationUnitMs");
            }
        }
        
        /// <summary>
        ///   查找类似 检测点数： 的本地化字符串。
        /// </summary>
        public static string MainWindow_DetectionCountLabel {
            get {
                return L("MainWindow_DetectionCountLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 个 的本地化字符串。
        /// </summary>
        public static string MainWindow_DotsUnit {
            get {
                return L("MainWindow_DotsUnit");
            }
        }
        
        /// <summary>
        ///   查找类似 导出报告 的本地化字符串。
        /// </summary>
        public static string MainWindow_ExportReportButton {
            get {
                return L("MainWindow_ExportReportButton");
            }
        }
        
        /// <summary>
        ///   查找类似 账户管理 的本地化字符串。
        /// </summary>
        public static string MainWindow_AccountManagementHeader {
            get {
                return L("MainWindow_AccountManagementHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 修改我的密码 的本地化字符串。
        /// </summary>
        public static string MainWindow_ChangeMyPasswordButton {
            get {
                return L("MainWindow_ChangeMyPasswordButton");
            }
        }
        
        /// <summary>
        ///   查找类似 仅管理员账户可进行账户管理 的本地化字符串。
        /// </summary>
        public static string MainWindow_UserNotAdminHint {
            get {
                return L("MainWindow_UserNotAdminHint");
            }
        }
        
        /// <summary>
        ///   查找类似 删除用户 的本地化字符串。
        /// </summary>
        public static string MainWindow_DeleteUserButton {
            get {
                return L("MainWindow_DeleteUserButton");
            }
        }
        
        /// <summary>
        ///   查找类似 重置密码 的本地化字符串。
        /// </summary>
        public static string MainWindow_ResetPasswordButton {
            get {
                return L("MainWindow_ResetPasswordButton");
            }
        }
        
        /// <summary>
        ///   查找类似 用户名 的本地化字符串。
        /// </summary>
        public static string MainWindow_UsernameColumnHeader {
            get {
                return L("MainWindow_UsernameColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 姓名 的本地化字符串。
        /// </summary>
        public static string MainWindow_FullnameColumnHeader {
            get {
                return L("MainWindow_FullnameColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 角色 的本地化字符串。
        /// </summary>
        public static string MainWindow_RoleColumnHeader {
            get {
                return L("MainWindow_RoleColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 添加用户 的本地化字符串。
        /// </summary>
        public static string MainWindow_AddUserHeader {
            get {
                return L("MainWindow_AddUserHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 登录名： 的本地化字符串。
        /// </summary>
        public static string MainWindow_NewUsernameLabel {
            get {
                return L("MainWindow_NewUsernameLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 姓名： 的本地化字符串。
        /// </summary>
        public static string MainWindow_NewFullnameLabel {
            get {
                return L("MainWindow_NewFullnameLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 密码： 的本地化字符串。
        /// </summary>
        public static string MainWindow_NewPasswordLabel {
            get {
                return L("MainWindow_NewPasswordLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 角色： 的本地化字符串。
        /// </summary>
        public static string MainWindow_RoleLabel {
            get {
                return L("MainWindow_RoleLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 添加用户 的本地化字符串。
        /// </summary>
        public static string MainWindow_AddUserButton {
            get {
                return L("MainWindow_AddUserButton");
            }
        }
        
        /// <summary>
        ///   查找类似 过敏原网格（标记当前孔位，点击切换等级） 的本地化字符串。
        /// </summary>
        public static string MainWindow_AllergenGridHeader {
            get {
                return L("MainWindow_AllergenGridHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 过敏原测试结果 的本地化字符串。
        /// </summary>
        public static string MainWindow_AllergenCellHeader {
            get {
                return L("MainWindow_AllergenCellHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 0级=阴性，1-7级=阳性 的本地化字符串。
        /// </summary>
        public static string MainWindow_AllergenGradeLegend {
            get {
                return L("MainWindow_AllergenGradeLegend");
            }
        }
        
        /// <summary>
        ///   查找类似 标记参考： 的本地化字符串。
        /// </summary>
        public static string MainWindow_MarkReferenceLabel {
            get {
                return L("MainWindow_MarkReferenceLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 行0： 的本地化字符串。
        /// </summary>
        public static string MainWindow_Row0Label {
            get {
                return L("MainWindow_Row0Label");
            }
        }
        
        /// <summary>
        ///   查找类似 列0： 的本地化字符串。
        /// </summary>
        public static string MainWindow_Col0Label {
            get {
                return L("MainWindow_Col0Label");
            }
        }
        
        /// <summary>
        ///   查找类似 检测结果 的本地化字符串。
        /// </summary>
        public static string MainWindow_DetectionResultGridLabel {
            get {
                return L("MainWindow_DetectionResultGridLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 半径 的本地化字符串。
        /// </summary>
        public static string MainWindow_RadiusColumnHeader {
            get {
                return L("MainWindow_RadiusColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 灰度均值 的本地化字符串。
        /// </summary>
        public static string MainWindow_GrayMeanColumnHeader {
            get {
                return L("MainWindow_GrayMeanColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 灰度积分 的本地化字符串。
        /// </summary>
        public static string MainWindow_GrayIntegralColumnHeader {
            get {
                return L("MainWindow_GrayIntegralColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 强度(0-255) 的本地化字符串。
        /// </summary>
        public static string MainWindow_IntensityColumnHeader {
            get {
                return L("MainWindow_IntensityColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 浓度检测结果 的本地化字符串。
        /// </summary>
        public static string MainWindow_ConcentrationResultHeader {
            get {
                return L("MainWindow_ConcentrationResultHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 序号 的本地化字符串。
        /// </summary>
        public static string MainWindow_DotIndexColumnHeader {
            get {
                return L("MainWindow_DotIndexColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 行 的本地化字符串。
        /// </summary>
        public static string MainWindow_RowColumnHeader {
            get {
                return L("MainWindow_RowColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 列 的本地化字符串。
        /// </summary>
        public static string MainWindow_ColColumnHeader {
            get {
                return L("MainWindow_ColColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 信号 的本地化字符串。
        /// </summary>
        public static string MainWindow_SignalColumnHeader {
            get {
                return L("MainWindow_SignalColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 浓度 的本地化字符串。
        /// </summary>
        public static string MainWindow_ConcentrationColumnHeader {
            get {
                return L("MainWindow_ConcentrationColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 单位 的本地化字符串。
        /// </summary>
        public static string MainWindow_UnitColumnHeader {
            get {
                return L("MainWindow_UnitColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 算法 的本地化字符串。
        /// </summary>
        public static string MainWindow_AlgorithmColumnHeader {
            get {
                return L("MainWindow_AlgorithmColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 异常 的本地化字符串。
        /// </summary>
        public static string MainWindow_AbnormalColumnHeader {
            get {
                return L("MainWindow_AbnormalColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 采集进度 的本地化字符串。
        /// </summary>
        public static string MainWindow_CollectionProgressHeader {
            get {
                return L("MainWindow_CollectionProgressHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 第 的本地化字符串。
        /// </summary>
        public static string MainWindow_StepLabel {
            get {
                return L("MainWindow_StepLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 /  的本地化字符串。
        /// </summary>
        public static string MainWindow_StepSeparator {
            get {
                return L("MainWindow_StepSeparator");
            }
        }
        
        /// <summary>
        ///   查找类似 图片 的本地化字符串。
        /// </summary>
        public static string MainWindow_ImagePreviewHeader {
            get {
                return L("MainWindow_ImagePreviewHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 执行日志 的本地化字符串。
        /// </summary>
        public static string MainWindow_ExecutionLogHeader {
            get {
                return L("MainWindow_ExecutionLogHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 云端项目 的本地化字符串。
        /// </summary>
        public static string MainWindow_CloudProductsHeader {
            get {
                return L("MainWindow_CloudProductsHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 同步产品 的本地化字符串。
        /// </summary>
        public static string MainWindow_SyncProductsButton {
            get {
                return L("MainWindow_SyncProductsButton");
            }
        }
        
        /// <summary>
        ///   查找类似 生产企业筛选： 的本地化字符串。
        /// </summary>
        public static string MainWindow_ProducerFilterLabel {
            get {
                return L("MainWindow_ProducerFilterLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 设备绑定： 的本地化字符串。
        /// </summary>
        public static string MainWindow_DeviceBindingLabel {
            get {
                return L("MainWindow_DeviceBindingLabel");
            }
        }

        /// <summary>
        ///   查找类似 试剂卡检测： 的本地化字符串。
        /// </summary>
        public static string MainWindow_StripCheckLabel {
            get {
                return L("MainWindow_StripCheckLabel");
            }
        }

        /// <summary>
        ///   查找类似 ON 的本地化字符串。
        /// </summary>
        public static string MainWindow_StripCheckOn {
            get {
                return L("MainWindow_StripCheckOn");
            }
        }

        /// <summary>
        ///   查找类似 OFF 的本地化字符串。
        /// </summary>
        public static string MainWindow_StripCheckOff {
            get {
                return L("MainWindow_StripCheckOff");
            }
        }

        /// <summary>
        ///   查找类似 提示：已关闭试剂卡检测将跳过卡带类型校验，结果仅供参考。 的本地化字符串。
        /// </summary>
        public static string MainWindow_StripCheckOffWarning {
            get {
                return L("MainWindow_StripCheckOffWarning");
            }
        }

        /// <summary>
        ///   查找类似 设备状态未知 的本地化字符串。
        /// </summary>
        public static string MainWindow_StripCheckUnknown {
            get {
                return L("MainWindow_StripCheckUnknown");
            }
        }

        /// <summary>
        ///   查找类似 设置失败 的本地化字符串。
        /// </summary>
        public static string MainWindow_StripCheckSetFailed {
            get {
                return L("MainWindow_StripCheckSetFailed");
            }
        }
        
        /// <summary>
        ///   查找类似 /  的本地化字符串。
        /// </summary>
        public static string MainWindow_ProductListSeparator {
            get {
                return L("MainWindow_ProductListSeparator");
            }
        }

        /// <summary>
        ///   查找类似 产品详情 的本地化字符串。
        /// </summary>
        public static string MainWindow_ProductDetailHeader {
            get {
                return L("MainWindow_ProductDetailHeader");
            }
        }

        /// <summary>
        ///   查找类似 产品名称： 的本地化字符串。
        /// </summary>
        public static string MainWindow_ProductNameLabel {
            get {
                return L("MainWindow_ProductNameLabel");
            }
        }

        /// <summary>
        ///   查找类似 生产企业： 的本地化字符串。
        /// </summary>
        public static string MainWindow_ProducerLabel {
            get {
                return L("MainWindow_ProducerLabel");
            }
        }

        /// <summary>
        ///   查找类似 产品标识 的本地化字符串。
        /// </summary>
        public static string MainWindow_ProductKeyLabel {
            get {
                return L("MainWindow_ProductKeyLabel");
            }
        }

        /// <summary>
        ///   查找类似 算法类型： 的本地化字符串。
        /// </summary>
        public static string MainWindow_AlgorithmTypeLabel {
            get {
                return L("MainWindow_AlgorithmTypeLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 版本： 的本地化字符串。
        /// </summary>
        public static string MainWindow_VersionLabel {
            get {
                return L("MainWindow_VersionLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 （版本序号 {0}） 的本地化字符串。
        /// </summary>
        public static string MainWindow_VersionSeqFormat {
            get {
                return L("MainWindow_VersionSeqFormat");
            }
        }
        
        /// <summary>
        ///   查找类似 请从左侧列表选择一个产品查看详情，或点击上方「同步产品」从云端下载产品目录。 的本地化字符串。
        /// </summary>
        public static string MainWindow_ProductSyncInstruction {
            get {
                return L("MainWindow_ProductSyncInstruction");
            }
        }
        
        /// <summary>
        ///   查找类似 最后同步： 的本地化字符串。
        /// </summary>
        public static string MainWindow_ProductLastSyncLabel {
            get {
                return L("MainWindow_ProductLastSyncLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 适用物种 的本地化字符串。
        /// </summary>
        public static string MainWindow_ProductSpeciesHeader {
            get {
                return L("MainWindow_ProductSpeciesHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 批号 的本地化字符串。
        /// </summary>
        public static string MainWindow_ProductLotsHeader {
            get {
                return L("MainWindow_ProductLotsHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 双击行，或右键点击行选择新建检测以用该产品开始一轮新检测。 的本地化字符串。
        /// </summary>
        public static string MainWindow_ProductLotsHint {
            get {
                return L("MainWindow_ProductLotsHint");
            }
        }
        
        /// <summary>
        ///   查找类似 新建检测 的本地化字符串。
        /// </summary>
        public static string MainWindow_NewTestButton {
            get {
                return L("MainWindow_NewTestButton");
            }
        }
        
        /// <summary>
        ///   查找类似 批号 的本地化字符串。
        /// </summary>
        public static string MainWindow_LotNoColumn {
            get {
                return L("MainWindow_LotNoColumn");
            }
        }
        
        /// <summary>
        ///   查找类似 类型 的本地化字符串。
        /// </summary>
        public static string MainWindow_LotTypeColumn {
            get {
                return L("MainWindow_LotTypeColumn");
            }
        }
        
        /// <summary>
        ///   查找类似 状态 的本地化字符串。
        /// </summary>
        public static string MainWindow_LotStatusColumn {
            get {
                return L("MainWindow_LotStatusColumn");
            }
        }
        
        /// <summary>
        ///   查找类似 离线授权 的本地化字符串。
        /// </summary>
        public static string MainWindow_LotOfflineColumn {
            get {
                return L("MainWindow_LotOfflineColumn");
            }
        }
        
        public static string MainWindow_LotStatusActive {
            get {
                return L("MainWindow_LotStatusActive");
            }
        }
        
        /// <summary>
        ///   查找类似 召回 的本地化字符串。
        /// </summary>
        public static string MainWindow_LotStatusRecalled {
            get {
                return L("MainWindow_LotStatusRecalled");
            }
        }
        
        /// <summary>
        ///   查找类似 导出CSV 的本地化字符串。
        /// </summary>
        public static string MainWindow_ExportCsvButton {
            get {
                return L("MainWindow_ExportCsvButton");
            }
        }
        
        /// <summary>
        ///   查找类似 检测记录 的本地化字符串。
        /// </summary>
        public static string MainWindow_RecordsHeader {
            get {
                return L("MainWindow_RecordsHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 查看详情 的本地化字符串。
        /// </summary>
        public static string RecordDetail_ViewButton {
            get {
                return L("RecordDetail_ViewButton");
            }
        }
        
        /// <summary>
        ///   查找类似 设备检测记录 的本地化字符串。
        /// </summary>
        public static string RecordDetail_Title {
            get {
                return L("RecordDetail_Title");
            }
        }
        
        /// <summary>
        ///   查找类似 检测信息 的本地化字符串。
        /// </summary>
        public static string RecordDetail_InfoHeader {
            get {
                return L("RecordDetail_InfoHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 图片 的本地化字符串。
        /// </summary>
        public static string RecordDetail_ImageHeader {
            get {
                return L("RecordDetail_ImageHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 浓度检测结果 的本地化字符串。
        /// </summary>
        public static string RecordDetail_ConcHeader {
            get {
                return L("RecordDetail_ConcHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 检测点数据 的本地化字符串。
        /// </summary>
        public static string RecordDetail_DotsHeader {
            get {
                return L("RecordDetail_DotsHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 检测点数： 的本地化字符串。
        /// </summary>
        public static string RecordDetail_DotCountLabel {
            get {
                return L("RecordDetail_DotCountLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 处理时间： 的本地化字符串。
        /// </summary>
        public static string RecordDetail_ProcessingTimeLabel {
            get {
                return L("RecordDetail_ProcessingTimeLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 该检测无组合分析数据 的本地化字符串。
        /// </summary>
        public static string RecordDetail_NoAnalysis {
            get {
                return L("RecordDetail_NoAnalysis");
            }
        }
        
        /// <summary>
        ///   查找类似 导出报告 的本地化字符串。
        /// </summary>
        public static string RecordDetail_ExportReportButton {
            get {
                return L("RecordDetail_ExportReportButton");
            }
        }
        
        /// <summary>
        ///   查找类似 关闭 的本地化字符串。
        /// </summary>
        public static string RecordDetail_CloseButton {
            get {
                return L("RecordDetail_CloseButton");
            }
        }
        
        /// <summary>
        ///   查找类似 检测ID 的本地化字符串。
        /// </summary>
        public static string MainWindow_SampleIdColumnHeader {
            get {
                return L("MainWindow_SampleIdColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 项目 的本地化字符串。
        /// </summary>
        public static string MainWindow_ProductColumnHeader {
            get {
                return L("MainWindow_ProductColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 产品类型 的本地化字符串。
        /// </summary>
        public static string MainWindow_TestTypeColumnHeader {
            get {
                return L("MainWindow_TestTypeColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 操作用户 的本地化字符串。
        /// </summary>
        public static string MainWindow_OperatorColumnHeader {
            get {
                return L("MainWindow_OperatorColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 发起时间 的本地化字符串。
        /// </summary>
        public static string MainWindow_CreatedAtColumnHeader {
            get {
                return L("MainWindow_CreatedAtColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 完成时间 的本地化字符串。
        /// </summary>
        public static string MainWindow_CompletedAtColumnHeader {
            get {
                return L("MainWindow_CompletedAtColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 检测结果 的本地化字符串。
        /// </summary>
        public static string MainWindow_StatusColumnHeader {
            get {
                return L("MainWindow_StatusColumnHeader");
            }
        }

        /// <summary>
        ///   查找类似 同步 的本地化字符串。
        /// </summary>
        public static string MainWindow_SyncedColumn {
            get {
                return L("MainWindow_SyncedColumn");
            }
        }

        /// <summary>
        ///   查找类似 提示 的本地化字符串。
        /// </summary>
        public static string MainWindow_PendingSyncWarning {
            get {
                return L("MainWindow_PendingSyncWarning");
            }
        }

        /// <summary>
        ///   查找类似 放弃上传 的本地化字符串。
        /// </summary>
        public static string MainWindow_AbandonUploadButton {
            get {
                return L("MainWindow_AbandonUploadButton");
            }
        }

        /// <summary>
        ///   查找类似 放弃上传 的本地化字符串。
        /// </summary>
        public static string MainWindow_AbandonUploadConfirmTitle {
            get {
                return L("MainWindow_AbandonUploadConfirmTitle");
            }
        }

        /// <summary>
        ///   查找类似 将本机待上传的记录数据、图片与详情永久删除，操作不可恢复。确定放弃上传？ 的本地化字符串。
        /// </summary>
        public static string MainWindow_AbandonUploadConfirmMessage {
            get {
                return L("MainWindow_AbandonUploadConfirmMessage");
            }
        }

        /// <summary>
        ///   查找类似 该记录已同步至云端，无需放弃上传。 的本地化字符串。
        /// </summary>
        public static string MainWindow_AbandonUploadAlreadySynced {
            get {
                return L("MainWindow_AbandonUploadAlreadySynced");
            }
        }

        public static string MainWindow_ErrorColumnHeader {
            get {
                return L("MainWindow_ErrorColumnHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 软件信息 的本地化字符串。
        /// </summary>
        public static string MainWindow_VersionInfoHeader {
            get {
                return L("MainWindow_VersionInfoHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 应用程序版本： 的本地化字符串。
        /// </summary>
        public static string MainWindow_AppVersionLabel {
            get {
                return L("MainWindow_AppVersionLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 检测更新 的本地化字符串。
        /// </summary>
        public static string MainWindow_CheckUpdateButton {
            get {
                return L("MainWindow_CheckUpdateButton");
            }
        }
        
        /// <summary>
        ///   查找类似 设备固件版本： 的本地化字符串。
        /// </summary>
        public static string MainWindow_DeviceFirmwareLabel {
            get {
                return L("MainWindow_DeviceFirmwareLabel");
            }
        }

        /// <summary>
        ///   查找类似 设置 的本地化字符串。
        /// </summary>
        public static string MainWindow_DeviceSettingsHeader {
            get {
                return L("MainWindow_DeviceSettingsHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 应用设置 的本地化字符串。
        /// </summary>
        public static string MainWindow_ApplySettingsButton {
            get {
                return L("MainWindow_ApplySettingsButton");
            }
        }
        
        /// <summary>
        ///   查找类似 设置 的本地化字符串。
        /// </summary>
        public static string MainWindow_CloudSettingsHeader {
            get {
                return L("MainWindow_CloudSettingsHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 服务器地址： 的本地化字符串。
        /// </summary>
        public static string MainWindow_CloudServerLabel {
            get {
                return L("MainWindow_CloudServerLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 用户名 的本地化字符串。
        /// </summary>
        public static string MainWindow_UsernameLabel {
            get {
                return L("MainWindow_UsernameLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 密码： 的本地化字符串。
        /// </summary>
        public static string MainWindow_PasswordLabel {
            get {
                return L("MainWindow_PasswordLabel");
            }
        }
        
        public static string MainWindow_CloudLoginButton {
            get {
                return L("MainWindow_CloudLoginButton");
            }
        }
        
        /// <summary>
        ///   查找类似 算法服务 的本地化字符串。
        /// </summary>
        public static string MainWindow_AlgorithmServiceHeader {
            get {
                return L("MainWindow_AlgorithmServiceHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 算法服务地址： 的本地化字符串。
        /// </summary>
        public static string MainWindow_AlgorithmAddressLabel {
            get {
                return L("MainWindow_AlgorithmAddressLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 测试连接 的本地化字符串。
        /// </summary>
        public static string MainWindow_TestConnectionButton {
            get {
                return L("MainWindow_TestConnectionButton");
            }
        }
        
        /// <summary>
        ///   查找类似 过敏原校准配置 的本地化字符串。
        /// </summary>
        public static string MainWindow_CalibrationConfigHeader {
            get {
                return L("MainWindow_CalibrationConfigHeader");
            }
        }

        /// <summary>
        ///   查找类似 导入校准配置 的本地化字符串。
        /// </summary>
        public static string MainWindow_ImportOvcalButton {
            get {
                return L("MainWindow_ImportOvcalButton");
            }
        }

        /// <summary>
        ///   查找类似 从 .ovcal 加密文件导入过敏原校准配置 的本地化字符串。
        /// </summary>
        public static string MainWindow_ImportOvcalInstruction {
            get {
                return L("MainWindow_ImportOvcalInstruction");
            }
        }
        
        /// <summary>
        ///   查找类似 项目检测次数 的本地化字符串。
        /// </summary>
        public static string MainWindow_DetectionCountHeader {
            get {
                return L("MainWindow_DetectionCountHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 同步检测次数 的本地化字符串。
        /// </summary>
        public static string MainWindow_SyncDetectionCountButton {
            get {
                return L("MainWindow_SyncDetectionCountButton");
            }
        }
        
        public static string MainWindow_SyncDetectionCountInstruction {
            get {
                return L("MainWindow_SyncDetectionCountInstruction");
            }
        }
        
        /// <summary>
        ///   查找类似 算法包 的本地化字符串。
        /// </summary>
        public static string MainWindow_EncryptedAlgorithmPackageHeader {
            get {
                return L("MainWindow_EncryptedAlgorithmPackageHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 云端获取并解密算法 的本地化字符串。
        /// </summary>
        public static string MainWindow_FetchDecryptAlgorithmButton {
            get {
                return L("MainWindow_FetchDecryptAlgorithmButton");
            }
        }
        
        /// <summary>
        ///   查找类似 从云端获取加密的算法包，并解密后在终端端使用 的本地化字符串。
        /// </summary>
        public static string MainWindow_FetchDecryptAlgorithmInstruction {
            get {
                return L("MainWindow_FetchDecryptAlgorithmInstruction");
            }
        }
        
        /// <summary>
        ///   查找类似 检测数据本地存储策略 的本地化字符串。
        /// </summary>
        public static string MainWindow_LocalStoragePolicyHeader {
            get {
                return L("MainWindow_LocalStoragePolicyHeader");
            }
        }
        
        /// <summary>
        ///   查找类似 保留最近： 的本地化字符串。
        /// </summary>
        public static string MainWindow_MaxRecordsLabel {
            get {
                return L("MainWindow_MaxRecordsLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 保留天数： 的本地化字符串。
        /// </summary>
        public static string MainWindow_MaxDaysLabel {
            get {
                return L("MainWindow_MaxDaysLabel");
            }
        }

        public static string MainWindow_LocalStorageInstruction {
            get {
                return L("MainWindow_LocalStorageInstruction");
            }
        }
        
        public static string MainWindow_DefaultNetworkConfigHeader {
            get {
                return L("MainWindow_DefaultNetworkConfigHeader");
            }
        }
        
        public static string MainWindow_DeviceHotspot {
            get {
                return L("MainWindow_DeviceHotspot");
            }
        }
        
        public static string MainWindow_HotspotPassword {
            get {
                return L("MainWindow_HotspotPassword");
            }
        }
        
        /// <summary>
        ///   查找类似 检测地址： 的本地化字符串。
        /// </summary>
        public static string MainWindow_DefaultIp {
            get {
                return L("MainWindow_DefaultIp");
            }
        }
        
        public static string MainWindow_DefaultPorts {
            get {
                return L("MainWindow_DefaultPorts");
            }
        }
        
        /// <summary>
        ///   查找类似 算法服务： 的本地化字符串。
        /// </summary>
        public static string MainWindow_AlgorithmStatusLabel {
            get {
                return L("MainWindow_AlgorithmStatusLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 未选择 的本地化字符串。
        /// </summary>
        public static string NotSelected {
            get {
                return L("NotSelected");
            }
        }
        
        /// <summary>
        ///   查找类似 第{0}步 的本地化字符串。
        /// </summary>
        public static string StepFormat {
            get {
                return L("StepFormat");
            }
        }
        
        public static string Login_Subtitle {
            get {
                return L("Login_Subtitle");
            }
        }
        
        /// <summary>
        ///   查找类似 用户名 的本地化字符串。
        /// </summary>
        public static string Login_UsernameLabel {
            get {
                return L("Login_UsernameLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 密码： 的本地化字符串。
        /// </summary>
        public static string Login_PasswordLabel {
            get {
                return L("Login_PasswordLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 登录 的本地化字符串。
        /// </summary>
        public static string Login_LoginButton {
            get {
                return L("Login_LoginButton");
            }
        }
        
        /// <summary>
        ///   查找类似 退出 的本地化字符串。
        /// </summary>
        public static string Login_ExitButton {
            get {
                return L("Login_ExitButton");
            }
        }
        
        public static string Login_DefaultAccountHint {
            get {
                return L("Login_DefaultAccountHint");
            }
        }

        /// <summary>
        ///   查找类似 发现可选升级 {0} 的本地化字符串。
        /// </summary>
        public static string Login_UpdateNudge {
            get {
                return L("Login_UpdateNudge");
            }
        }

        /// <summary>
        ///   查找类似 修改我的密码 的本地化字符串。
        /// </summary>
        public static string ChangePassword_Title {
            get {
                return L("ChangePassword_Title");
            }
        }
        
        /// <summary>
        ///   查找类似 原密码： 的本地化字符串。
        /// </summary>
        public static string ChangePassword_OldLabel {
            get {
                return L("ChangePassword_OldLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 新密码： 的本地化字符串。
        /// </summary>
        public static string ChangePassword_NewLabel {
            get {
                return L("ChangePassword_NewLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 确认密码： 的本地化字符串。
        /// </summary>
        public static string ChangePassword_ConfirmLabel {
            get {
                return L("ChangePassword_ConfirmLabel");
            }
        }
        
        /// <summary>
        ///   查找类似 提交 的本地化字符串。
        /// </summary>
        public static string ChangePassword_SubmitButton {
            get {
                return L("ChangePassword_SubmitButton");
            }
        }
        
        /// <summary>
        ///   查找类似 取消 的本地化字符串。
        /// </summary>
        public static string ChangePassword_CancelButton {
            get {
                return L("ChangePassword_CancelButton");
            }
        }

        /// <summary>
        ///   查找类似 密码至少8位，需包含 字母与数字 的本地化字符串。
        /// </summary>
        public static string ChangePassword_Hint {
            get {
                return L("ChangePassword_Hint");
            }
        }

        public static string Activation_Title {
            get {
                return L("Activation_Title");
            }
        }

        public static string Activation_Subtitle {
            get {
                return L("Activation_Subtitle");
            }
        }

        public static string Activation_ServerLabel {
            get {
                return L("Activation_ServerLabel");
            }
        }

        public static string Activation_UsernameLabel {
            get {
                return L("Activation_UsernameLabel");
            }
        }

        public static string Activation_PasswordLabel {
            get {
                return L("Activation_PasswordLabel");
            }
        }

        public static string Activation_CodeLabel {
            get {
                return L("Activation_CodeLabel");
            }
        }

        public static string Activation_ActivateButton {
            get {
                return L("Activation_ActivateButton");
            }
        }

        public static string Activation_SkipButton {
            get {
                return L("Activation_SkipButton");
            }
        }

        public static string Activation_OpenButton {
            get {
                return L("Activation_OpenButton");
            }
        }

        public static string Activation_StatusActivated {
            get {
                return L("Activation_StatusActivated");
            }
        }

        public static string Activation_StatusNone {
            get {
                return L("Activation_StatusNone");
            }
        }

        public static string Activation_SuccessHint {
            get {
                return L("Activation_SuccessHint");
            }
        }

        public static string Activation_PendingHint {
            get {
                return L("Activation_PendingHint");
            }
        }

        public static string Activation_AlreadyBoundHint {
            get {
                return L("Activation_AlreadyBoundHint");
            }
        }

        public static string Activation_FieldsRequired {
            get {
                return L("Activation_FieldsRequired");
            }
        }

        public static string Activation_ErrNotFound {
            get {
                return L("Activation_ErrNotFound");
            }
        }

        public static string Activation_ErrWrongTenant {
            get {
                return L("Activation_ErrWrongTenant");
            }
        }

        public static string Activation_ErrRevoked {
            get {
                return L("Activation_ErrRevoked");
            }
        }

        public static string Activation_ErrExpired {
            get {
                return L("Activation_ErrExpired");
            }
        }

        public static string Activation_ErrQuota {
            get {
                return L("Activation_ErrQuota");
            }
        }

        public static string Activation_ErrRetry {
            get {
                return L("Activation_ErrRetry");
            }
        }

        public static string Activation_ErrLogin {
            get {
                return L("Activation_ErrLogin");
            }
        }

        public static string MainWindow_DeviceLabel {
            get {
                return L("MainWindow_DeviceLabel");
            }
        }

        public static string MainWindow_CloudLabel {
            get {
                return L("MainWindow_CloudLabel");
            }
        }

        public static string MainWindow_AlgorithmReadyText {
            get {
                return L("MainWindow_AlgorithmReadyText");
            }
        }

        public static string MainWindow_AlgorithmNotReadyText {
            get {
                return L("MainWindow_AlgorithmNotReadyText");
            }
        }

        public static string MainWindow_RemainingQuotaHeader {
            get {
                return L("MainWindow_RemainingQuotaHeader");
            }
        }

        public static string MainWindow_ProjectsHeader {
            get {
                return L("MainWindow_ProjectsHeader");
            }
        }

        public static string MainWindow_RecentTestsHeader {
            get {
                return L("MainWindow_RecentTestsHeader");
            }
        }

        public static string MainWindow_ViewAllButton {
            get {
                return L("MainWindow_ViewAllButton");
            }
        }

        public static string MainWindow_SelectProjectHint {
            get {
                return L("MainWindow_SelectProjectHint");
            }
        }

        public static string MainWindow_SettingsGeneralHeader {
            get {
                return L("MainWindow_SettingsGeneralHeader");
            }
        }

        public static string MainWindow_LanguageLabel {
            get {
                return L("MainWindow_LanguageLabel");
            }
        }

        public static string MainWindow_LanguagePendingNote {
            get {
                return L("MainWindow_LanguagePendingNote");
            }
        }

        public static string MainWindow_SoftwareFirmwareHeader {
            get {
                return L("MainWindow_SoftwareFirmwareHeader");
            }
        }

        public static string MainWindow_CurrentAccountHeader {
            get {
                return L("MainWindow_CurrentAccountHeader");
            }
        }

        public static string MainWindow_TestCompleteText {
            get {
                return L("MainWindow_TestCompleteText");
            }
        }

        public static string MainWindow_TestCompleteHint {
            get {
                return L("MainWindow_TestCompleteHint");
            }
        }

        public static string MainWindow_AllergenModeGrade {
            get {
                return L("MainWindow_AllergenModeGrade");
            }
        }

        public static string MainWindow_AllergenModeAu {
            get {
                return L("MainWindow_AllergenModeAu");
            }
        }

        public static string MainWindow_AllergenReviseHint {
            get {
                return L("MainWindow_AllergenReviseHint");
            }
        }

        public static string MainWindow_OverallGradeLabel {
            get {
                return L("MainWindow_OverallGradeLabel");
            }
        }

        public static string MainWindow_ReviseGradeMenu {
            get {
                return L("MainWindow_ReviseGradeMenu");
            }
        }

        public static string MainWindow_LotInputToolTip {
            get {
                return L("MainWindow_LotInputToolTip");
            }
        }

        public static string MainWindow_SampleHospitalExpander {
            get {
                return L("MainWindow_SampleHospitalExpander");
            }
        }

        public static string MainWindow_DetectingFallback {
            get {
                return L("MainWindow_DetectingFallback");
            }
        }

        public static string MainWindow_CopyMenuItem {
            get {
                return L("MainWindow_CopyMenuItem");
            }
        }

        /// <summary>
        ///   查找类似 刷新状态 的本地化字符串。
        /// </summary>
        public static string MainWindow_RefreshStatusButton {
            get {
                return L("MainWindow_RefreshStatusButton");
            }
        }
    }
}
