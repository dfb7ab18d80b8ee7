/*
 * Code-behind for a WPF window; its constructor adds no setup of its own.
 */
using System.Windows;
using Stylet;
using System.Windows.Controls;

namespace DALTANO.Pages
{
    /// <summary>
    /// AlarmView.xaml 的交互逻辑
    /// </summary>
    public partial class AlarmView : Window
    {
        public AlarmView()
        {
        }
    }
}
