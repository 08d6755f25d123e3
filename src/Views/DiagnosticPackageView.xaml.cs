/*
 * Code-behind for the diagnostic package view: one constructor only loads the XAML, and the other
 * also sets DataContext to the supplied view model.
 */
using Plugin.Platform.Storage.ViewModels;
using SDM.UI.Foundation;

namespace Plugin.Platform.Storage.Views
{
    /// <summary>
    /// 诊断包导出视图。
    /// </summary>
    public partial class DiagnosticPackageView : ThemedUserControl
    {
        /// <summary>视图初始化。</summary>
        public DiagnosticPackageView()
        {
            InitializeComponent();
        }

        /// <summary>绑定视图模型。</summary>
        /// <param name="viewModel">诊断包视图模型。</param>
        public DiagnosticPackageView(DiagnosticPackageViewModel viewModel)
        {
            InitializeComponent();
            // Without this, bindings resolve against an inherited DataContext, if any.
            DataContext = viewModel;
        }
    }
}
