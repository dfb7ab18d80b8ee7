/*
 * Message carrying text to send and the ID of the control it came from, so subscribers can tell
 * senders apart.
 */
namespace Ginkgo.Bean
{
    public class SendData
    {
        public string ControlID { get; set; }
        public string SendText { get; set; }

        public SendData(string controlID, string text)
        {
            this.ControlID = controlID;
            this.SendText = text;
        }
    }
}
