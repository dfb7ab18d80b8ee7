/*
 * Message carrying a control's ID and the serial number chosen in that control, so subscribers can
 * tell which view sent which number.
 */
namespace GinkgoControl.Views.SearchView
{
    /// <summary>
    /// 密文改变消息
    /// </summary>
    public class SerialNumberChangedMsg
    {
        /// <summary>
        /// 控件ID
        /// </summary>
        public string ControlID { get; set; }
        /// <summary>
        /// 密文
        /// </summary>
        public string SerialNumber { get; set; }        

        public SerialNumberChangedMsg(string id, string sn)
        {
            ControlID = id;
            SerialNumber = sn;            
        }
    }
}
