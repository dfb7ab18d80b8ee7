/*
 * Lists the stages of a download in order, from None (value 0, the default) through Start, file
 * info, file data and two EOT steps to End.
 */
using MaterialDesignThemes.Wpf;
using Stylet;
using System.Windows;
using System.Windows.Controls;

namespace DALTANO.Pages
{
    /// <summary>
    /// 下载状态
    /// </summary>
    public enum DownLoadStep
    {
        None,
        Start,
        FileInfo,
        FileData,
        EOT1,
        EOT2,
        End
    }
}
