/*
 * WPF user control code-behind; all its content comes from its XAML.
 */
using System.Windows.Controls;

namespace Ginkgo.Views.ReciveView
{
    /// <summary>
    /// 收发记录
    /// </summary>
    public partial class ReciveView : UserControl
    {
        public ReciveView()
        {
            // Loads the XAML-defined content into the control.
            InitializeComponent();
        }
    }
}
