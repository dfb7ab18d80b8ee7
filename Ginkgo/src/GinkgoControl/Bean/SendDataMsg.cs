/*
 * Log message for the view: text plus the ID of the control that produced it and a
 * SendDataMsgType, published through the event aggregator.
 */
namespace GinkgoControl.Bean
{
    public class SendDataMsg
    {
        public string ControlID { get; set; }
        public string Msg { get; set; }
        public SendDataMsgType Type { get; set; }

        public SendDataMsg(string controlID,string msg,SendDataMsgType type)
        {
            ControlID = controlID;
            Msg = msg;
            Type = type;
        }
    }
}
