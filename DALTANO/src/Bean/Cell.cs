/*
 * Holds one cell's index, optional voltage, bar height and height cap in pixels, and a brush that
 * is blue unless set, with change notification woven in by PropertyChanged.
 */
using System.Windows.Media;
using PropertyChanged;

namespace DALTANO.Bean
{
    [AddINotifyPropertyChangedInterface]
    public class Cell
    {
        // 序号
        public int CellIndex {get; set; }
        // 电压
        public double? Voltage {get; set; }
        // 高度像素
        public double CellHeight {get; set; }
        // 最大高度
        public double MaxHeight { get; set; }
        // 颜色
        public Brush CellColor { get; set; } = Brushes.Blue;

    }
}
