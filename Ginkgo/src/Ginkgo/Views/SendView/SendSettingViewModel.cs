/*
 * Holds the send options bound to the settings view: whether outgoing text is treated as hex,
 * which is on by default, whether it is sent repeatedly, and the repeat interval, which starts at
 * 1000. Each setter notifies the view only when the value changes. Nothing in this class acts on
 * the values itself.
 */
using GinkgoControl;
using Stylet;

namespace Ginkgo.Views.SendView
{
    public class SendSettingViewModel : Screen
    {
        private bool _sendTextIsHex = true;

        public bool SendTextIsHex
        {
            get { return _sendTextIsHex; }
            set
            {
                if (_sendTextIsHex == value) return;
                _sendTextIsHex = value;
                OnPropertyChanged("SendTextIsHex");
            }
        }

        private int _interval = 1000;

        public int Interval
        {
            get { return _interval; }
            set
            {
                if (_interval == value) return;
                _interval = value;
                OnPropertyChanged("Interval");
            }
        }

        private bool _repeatSend;

        public bool RepeatSend
        {
            get { return _repeatSend; }
            set
            {
                if (_repeatSend == value) return;
                _repeatSend = value;
                OnPropertyChanged("RepeatSend");
            }
        }
    }
}
