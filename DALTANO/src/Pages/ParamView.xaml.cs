/*
 * Code-behind for a WPF window; its constructor adds no setup of its own.
 */
using System.Windows;
using Stylet;
using System.Runtime.CompilerServices;

namespace DALTANO.Pages
{
    /// <summary>
    /// ParamView.xaml 的交互逻辑
    /// </summary>
    public partial class ParamView : Window
    {
        public ParamView()
        {
        }
    }
}
