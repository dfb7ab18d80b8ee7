/*
 * Code-behind for a dialog that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace DALTANO.Controls;

/// <summary>
/// SampleProgressDialog.xaml 的交互逻辑
/// </summary>
public partial class SampleProgressDialog
{
    public SampleProgressDialog()
    {
        InitializeComponent();
    }
}
