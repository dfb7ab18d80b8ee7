/*
 * Code-behind for a WPF window with an empty constructor.
 */
using System.Windows;

namespace DALTANO.Pages
{
    /// <summary>
    /// HistoryView.xaml 的交互逻辑
    /// </summary>
    public partial class HistoryView : Window
    {
        public HistoryView()
        {
        }
    }
}
