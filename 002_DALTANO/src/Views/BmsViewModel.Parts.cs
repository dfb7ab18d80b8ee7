using System;
using ZdfFlatUI;

namespace DALTANO.Views
{
    public partial class BmsViewModel
    {
        /// <summary>
        /// 解析BMS时间: items 50-52 hold (year-2000)&lt;&lt;8 | month, day&lt;&lt;8 | hour, minute&lt;&lt;8 | second,
        /// as SetBmsTime writes them; fields that are no valid date leave the time as it is.
        /// </summary>
        private void 解析时间()
        {
            if (BMSDataItems.Count <= 52)
            {
                return;
            }
            int v1 = (int)BMSDataItems[50].Value;
            int v2 = (int)BMSDataItems[51].Value;
            int v3 = (int)BMSDataItems[52].Value;
            try
            {
                BMS_DATETIME = new DateTime(2000 + ((v1 >> 8) & 0xFF), v1 & 0xFF, (v2 >> 8) & 0xFF, v2 & 0xFF, (v3 >> 8) & 0xFF, v3 & 0xFF);
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

        /// <summary>
        /// 电流校准前的检查: an open link, data read, and a reference current.
        /// </summary>
        private bool check()
        {
            if (MainViewModel.Comm == null || !MainViewModel.Comm.IsConnected)
            {
                ZMessageBox.Show("Please open the communication first!", EnumPromptType.Warn);
                return false;
            }
            if (BMSDataItems.Count <= 46 || (int)BMSDataItems[2].Value == 0)
            {
                ZMessageBox.Show("No data has been read from the BMS yet!", EnumPromptType.Warn);
                return false;
            }
            if (BaseCurr == 0)
            {
                ZMessageBox.Show("The reference current must not be 0!", EnumPromptType.Warn);
                return false;
            }
            return true;
        }
    }
}
