/*
 * BMS clock decoding and the checks done before current calibration, kept as static helpers so
 * LevelAlarmViewModel can run them on its own item list and reference current; the instance
 * wrappers pass this view model's BMSDataItems and BaseCurr.
 */
using System;
using System.Collections.Generic;
using DALTANO.Bean;
using ZdfFlatUI;

namespace DALTANO.Views
{
    public partial class BmsViewModel
    {
        private void 解析时间()
        {
            // A failed decode keeps the previous clock value instead of clearing it.
            BMS_DATETIME = 解析时间(BMSDataItems) ?? BMS_DATETIME;
        }

        private bool check()
        {
            return check(BMSDataItems, BaseCurr);
        }

        /// <summary>
        /// 解析BMS时间: items 50-52 hold (year-2000)&lt;&lt;8 | month, day&lt;&lt;8 | hour, minute&lt;&lt;8 | second,
        /// as SetBmsTime writes them; null when the fields are no valid date.
        /// </summary>
        internal static DateTime? 解析时间(IList<BMSDataItem> items)
        {
            // Index 52 must exist; a shorter list means no full read yet.
            if (items.Count <= 52)
            {
                return null;
            }
            int yearMonth = (int)items[50].Value;
            int dayHour = (int)items[51].Value;
            int minuteSecond = (int)items[52].Value;
            try
            {
                // Each item splits into a high and a low byte, e.g. 0x1E2D gives minute 30, second
                // 45.
                return new DateTime(2000 + ((yearMonth >> 8) & 0xFF), yearMonth & 0xFF, (dayHour >> 8) & 0xFF, dayHour & 0xFF, (minuteSecond >> 8) & 0xFF, minuteSecond & 0xFF);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Impossible fields such as month 0 or day 32 make the constructor throw, which
                // becomes null.
                return null;
            }
        }

        /// <summary>
        /// 电流校准前的检查: an open link, data read, and a reference current.
        /// </summary>
        internal static bool check(IList<BMSDataItem> items, double baseCurr)
        {
            // Each check shows its own message, so only the first failing one is reported.
            if (MainViewModel.Comm == null || !MainViewModel.Comm.IsConnected)
            {
                ZMessageBox.Show("Please open the communication first!", EnumPromptType.Warn);
                return false;
            }
            // More than 46 items are needed, and item 2 being 0 counts as nothing read yet.
            if (items.Count <= 46 || (int)items[2].Value == 0)
            {
                ZMessageBox.Show("No data has been read from the BMS yet!", EnumPromptType.Warn);
                return false;
            }
            if (baseCurr == 0)
            {
                ZMessageBox.Show("The reference current must not be 0!", EnumPromptType.Warn);
                return false;
            }
            return true;
        }
    }
}
