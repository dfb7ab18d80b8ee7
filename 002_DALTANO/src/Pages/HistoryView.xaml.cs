using System.Windows;

namespace DALTANO.Pages
{
    /// <summary>
    /// HistoryView.xaml 的交互逻辑
    /// </summary>
    public partial class HistoryView : Window
    {
        /// <summary>
        /// Does not call InitializeComponent, so the XAML content is not loaded.
        /// </summary>
        public HistoryView()
        {
        }
    }
}
