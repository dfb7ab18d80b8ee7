/*
 * Reuses BmsViewModel's static clock and calibration helpers with this view model's own items and
 * BaseCurr.
 */
namespace DALTANO.Views
{
    public partial class LevelAlarmViewModel
    {
        private void 解析时间()
        {
            BMS_DATETIME = BmsViewModel.解析时间(BMSDataItems) ?? BMS_DATETIME;
        }

        private bool check()
        {
            return BmsViewModel.check(BMSDataItems, BaseCurr);
        }
    }
}
