/*
 * Status bar state: a message with its brush and two counters named Rx and Tx, all bound to the
 * view and notified only when a value actually changes. The counters are plain integers set from
 * outside, and nothing here increments or resets them.
 */
using System;

using System.Windows.Media;

using Stylet;

using Ginkgo.Bean;
using Comm;
using GinkgoControl;

namespace Ginkgo.Views.StatusBarView
{
    public class StatusBarViewModel : Screen
    {
        private SolidColorBrush _msgColor;

        public SolidColorBrush MsgColor
        {
            get { return _msgColor; }
            set
            {
                if (Equals(_msgColor, value)) return;
                _msgColor = value;
                OnPropertyChanged("MsgColor");
            }
        }

        private string _msg;

        public string Msg
        {
            get { return _msg; }
            set
            {
                if (string.Equals(_msg, value, StringComparison.Ordinal)) return;
                _msg = value;
                OnPropertyChanged("Msg");
            }
        }

        private int _rx;

        public int Rx
        {
            get { return _rx; }
            set
            {
                if (_rx == value) return;
                _rx = value;
                OnPropertyChanged("Rx");
            }
        }

        private int _tx;

        public int Tx
        {
            get { return _tx; }
            set
            {
                if (_tx == value) return;
                _tx = value;
                OnPropertyChanged("Tx");
            }
        }

        /// <summary>
        /// Sets the text and the colour together. If either already equals its current value, only
        /// the other one raises a notification. Msg is compared ordinally, so a change in letter
        /// case alone still counts as a change.
        /// </summary>
        public void SetMsg(string msg, SolidColorBrush color)
        {
            this.Msg = msg;
            this.MsgColor = color;
        }
    }

}
