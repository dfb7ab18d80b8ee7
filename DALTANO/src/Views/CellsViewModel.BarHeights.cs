namespace DALTANO.Views
{
    public partial class CellsViewModel
    {
        /// <summary>
        /// 单体柱高: each cell's voltage against the largest, scaled to its bar area.
        /// </summary>
        private void SetData()
        {
            for (int i = 0; i < Cells.Count; i++)
            {
                double per = 1.0 * Cells[i].Voltage.GetValueOrDefault() / max;
                Cells[i].CellHeight = per * Cells[i].MaxHeight;
            }
        }
    }
}
