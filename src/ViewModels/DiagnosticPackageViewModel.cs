/*
 * Backs the diagnostic package view. CreatePackageAsync is a permission command requiring
 * "System.Diagnose" and enabled only while IsBusy is false. It resets progress, calls the package
 * service with a progress reporter, and turns the result, a cancellation or an I/O failure into
 * status text, a toast and a log entry. ReportProblem, under the same permission, opens the manual
 * bug report. Every bound property has a private setter going through SetProperty, so only this
 * class changes them and each change raises a notification.
 */
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.UI.Foundation.Localization;
using Plugin.Platform.Storage.Services;
using SDM.Core.Events;
using SDM.Plugin.SDK.BugReport;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Mvvm;
using SDM.Plugin.SDK.Diagnostics;
using SDM.Core.Security;
using System.Threading.Tasks;
using System.Windows.Threading;
using DiagnosticPackageResult = SDM.Plugin.SDK.Diagnostics.DiagnosticPackageResult;

namespace Plugin.Platform.Storage.ViewModels
{
    /// <summary>
    /// 诊断包导出视图模型：导出进度、打包结果与导出命令。
    /// 使用 <see cref="SecuredObservableObject"/> 统一 PermissionCommand/AsyncPermissionCommand 的创建。
    /// </summary>
    public sealed class DiagnosticPackageViewModel : SecuredObservableObject
    {
        private readonly IDiagnosticPackageService _diagnosticPackageService;
        private readonly ILogService _logger;
        private readonly IEventAggregator? _toastService;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Shown before any export runs; Loc.T takes a resource key and the text to use when it is
        /// missing.
        /// </summary>
        private string _statusText = Loc.T("Storage.Diagnostic.Ready", "准备就绪");
        private int _progressPercent;
        private string _progressStage = string.Empty;
        private string _lastPackagePath = string.Empty;
        private bool _isBusy;

        /// <summary>构造诊断包视图模型。</summary>
        /// <param name="diagnosticPackageService">诊断包导出服务。</param>
        /// <param name="logger">日志服务。</param>
        /// <param name="toastService">提示服务；可为 null。</param>
        /// <param name="securityService">安全服务；为 null 时 PermissionCommand 视为允许执行。</param>
        public DiagnosticPackageViewModel(IDiagnosticPackageService diagnosticPackageService, ILogService logger,
            IEventAggregator eventAggregator, IEventAggregator? toastService = null,
            ISecurityService? securityService = null, ISecurityAuditService? auditService = null,
            IDialogService? messageDialogService = null)
            : base(securityService, eventAggregator, auditService, messageDialogService)
        {
            _diagnosticPackageService = diagnosticPackageService;
            _logger = logger;
            _toastService = toastService;
            // Captures the dispatcher of the constructing thread; progress updates are marshaled
            // to it.
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>状态文本。</summary>
        public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
        /// <summary>进度百分比。</summary>
        public int ProgressPercent { get => _progressPercent; private set => SetProperty(ref _progressPercent, value); }
        /// <summary>进度阶段。</summary>
        public string ProgressStage { get => _progressStage; private set => SetProperty(ref _progressStage, value); }
        /// <summary>最近生成的诊断包路径。</summary>
        public string LastPackagePath { get => _lastPackagePath; private set => SetProperty(ref _lastPackagePath, value); }

        /// <summary>是否正在执行导出。</summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set => SetProperty(ref _isBusy, value);
        }

        [PermissionCommand("System.Diagnose")]
        private void ReportProblem()
        {
            BugReportUi.ShowManual();
        }

        [PermissionCommand("System.Diagnose", CanExecute = nameof(CanCreatePackage))]
        private async Task CreatePackageAsync(CancellationToken cancellationToken)
        {
            // Resets progress before work starts, so a previous run's percent and stage do not
            // linger.
            IsBusy = true;
            ProgressPercent = 0;
            ProgressStage = string.Empty;
            StatusText = Loc.T("Storage.Diagnostic.Packing", "正在打包诊断数据…");
            try
            {
                var progress = new Progress<DiagnosticPackageProgress>(report =>
                {
                    // 回调可能在后台线程上触发，UI 属性读写必须封送到 Dispatcher
                    _dispatcher.BeginInvoke(() =>
                    {
                        ProgressPercent = report.Percent;
                        // The stage key is turned into a resource key; for a StageKey of "Collect"
                        // it looks up "Storage.Diagnostic.Stage.Collect" and shows "Collect"
                        // itself if that key is missing.
                        ProgressStage = Loc.T("Storage.Diagnostic.Stage." + report.StageKey, report.StageKey);
                    });
                });
                var result = await _diagnosticPackageService.CreateAsync(
                    progress, cancellationToken).ConfigureAwait(true);
                LastPackagePath = result.ZipPath;
                // With 12 files and 1234567 bytes the default text reads "(12 个文件，1,234,567 字节)";
                // N0 adds group separators for the current culture.
                StatusText = string.Format(
                    Loc.T("Storage.Diagnostic.SucceededFormat", "诊断包已生成：{0}（{1} 个文件，{2:N0} 字节）"),
                    result.ZipPath, result.FileCount, result.SizeBytes);
                // With two warnings, " （2 条告警）" is appended after the success text.
                if (result.Warnings.Count > 0)
                {
                    StatusText += " " + string.Format(
                        Loc.T("Storage.Diagnostic.WarningCountFormat", "（{0} 条告警）"),
                        result.Warnings.Count);
                }

                // Skipped when no toast aggregator was supplied; the log entry is still written.
                _toastService?.PublishToast(StatusText, ToastLevel.Success);
                _logger.Info("[DiagnosticPackage] UI 导出完成：" + result.ZipPath);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only updates the status text, with no toast or log; finally still
                // clears IsBusy.
                StatusText = Loc.T("Storage.Diagnostic.Cancelled", "诊断包生成已取消");
            }
            // 捕获可用性异常只为状态栏展示友好文案，传播到 ICommand 由 CreatePackageCommand 记录审计
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Other exception types skip this block and leave StatusText at the packing text,
                // but finally still clears IsBusy.
                StatusText = string.Format(
                    Loc.T("Storage.Diagnostic.FailedFormat", "诊断包生成失败：{0}"),
                    ex.Message);
                _toastService?.PublishToast(StatusText, ToastLevel.Warning);
                _logger.Error("[DiagnosticPackage] UI 导出失败: " + ex.Message, ex);
            }
            finally
            {
                // Runs on every path, so the command becomes available again even after an
                // exception.
                IsBusy = false;
            }
        }

        private bool CanCreatePackage()
        {
            // Used as CanExecute, so the command is disabled while an export is running.
            return !IsBusy;
        }
    }
}
