/*
 * Turns toolbar clicks into ToolBarMsg messages on the event aggregator. Each message is stamped
 * with this toolbar's random, GUID-based ControlID so subscribers know which toolbar sent it. The
 * connect button forwards the current LanConnectKind string, which starts as "LanConnect", as the
 * message argument, and the clear button sends no argument.
 */
using System;

using Stylet;

using Ginkgo.Bean;

namespace Ginkgo.Views.ToolBarView
{
    public class ToolBarViewModel : Screen
    {
        private string _lanConnectKind = "LanConnect";

        public string LanConnectKind
        {
            get { return _lanConnectKind; }
            set
            {
                if (string.Equals(_lanConnectKind, value, StringComparison.Ordinal)) return;
                _lanConnectKind = value;
                OnPropertyChanged("LanConnectKind");
            }
        }

        private string _controlID;

        public string ControlID
        {
            get { return _controlID; }
            set
            {
                if (string.Equals(_controlID, value, StringComparison.Ordinal)) return;
                _controlID = value;
                OnPropertyChanged("ControlID");
            }
        }

        private IEventAggregator eventAggregator;

        public ToolBarViewModel(IEventAggregator eventAggregator)
        {
            this.ControlID = Guid.NewGuid().ToString("N");
            this.eventAggregator = eventAggregator;
        }

        /// <summary>
        /// LanConnectKind is read at click time, so subscribers receive whatever kind was bound to
        /// it just before the click.
        /// </summary>
        public void OnClickLanConnect()
        {
            ToolBarMsg msg = new ToolBarMsg();
            msg.menu = MenuID.LanConnect;
            msg.ControlID = this.ControlID;
            msg.arg = this.LanConnectKind;
            this.eventAggregator.Publish(msg);
        }

        /// <summary>
        /// 清空
        /// </summary>
        public void OnClickClear()
        {
            ToolBarMsg msg = new ToolBarMsg();
            msg.ControlID = this.ControlID;
            msg.menu = MenuID.Clear;
            // arg is left null here, so subscribers handling Clear get no argument.
            this.eventAggregator.Publish(msg);
        }
    }
}
