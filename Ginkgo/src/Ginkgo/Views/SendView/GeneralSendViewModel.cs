/*
 * Publishes the typed text as a SendData message tagged with this view's ControlID, so a
 * subscriber can route it to the matching device. Empty text sends nothing.
 */
using System;

using GinkgoControl;
using Ginkgo.Bean;
using Stylet;

namespace Ginkgo.Views.SendView
{
    public class GeneralSendViewModel
    {
        public string ControlID { get; set; }               //与通讯设备绑定的ID，用于区分多个通讯设备
        private IEventAggregator eventAggregator;
        public string SendText { get; set; } = string.Empty;

        public GeneralSendViewModel(IEventAggregator eventAggregator)
        {
            // Each instance gets its own random, hyphen-free GUID, so two send views never share
            // an ID.
            this.ControlID = Guid.NewGuid().ToString("N");
            this.eventAggregator = eventAggregator;
        }

        //发送数据

        public void SendData()
        {
            if (SendText.Length == 0)
            {
                return;
            }
            Ginkgo.Bean.SendData msg = new Ginkgo.Bean.SendData(this.ControlID, this.SendText);
            eventAggregator.Publish(msg);
        }
    }
}
