/*
 * WPF user control whose only code loads its XAML layout.
 */
using System.Windows.Controls;

namespace GinkgoControl.Views.SearchView
{
    /// <summary>
    /// 在线设备列表
    /// </summary>
    public partial class SerialNumberView : UserControl
    {
        public SerialNumberView()
        {
            // Without this call the control stays empty.
            InitializeComponent();
        }
    }
}
