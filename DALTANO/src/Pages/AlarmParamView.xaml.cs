/*
 * Code-behind for a WPF window whose constructor body is empty.
 */
using System.Windows;
using ZdfFlatUI;

namespace DALTANO.Pages
{
    /// <summary>
    /// AlarmParamView.xaml 的交互逻辑
    /// </summary>
    public partial class AlarmParamView : Window
    {
        public AlarmParamView()
        {
        }
    }
}
