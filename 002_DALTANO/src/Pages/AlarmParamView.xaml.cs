using System.Windows;
using ZdfFlatUI;

namespace DALTANO.Pages
{
    /// <summary>
    /// AlarmParamView.xaml 的交互逻辑
    /// </summary>
    public partial class AlarmParamView : Window
    {
        /// <summary>
        /// Does not call InitializeComponent, so the XAML content is not loaded.
        /// </summary>
        public AlarmParamView()
        {
        }
    }
}
