using Stylet;

namespace Ginkgo.Views.CommView
{
    public class TcpClientCommViewModel : Screen
    {
        private BindableCollection<string> serverIPs = new BindableCollection<string>();

        public BindableCollection<string> ServerIPs
        {
            get { return serverIPs; }
            set
            {
                // Reference comparison: a new collection raises a notification even if it has the
                // same items, while the same instance does not.
                if (object.Equals(ServerIPs, value))
                    return;
                serverIPs = value;
                NotifyOfPropertyChange(() => ServerIPs);
            }
        }

        private BindableCollection<int> serverPorts = new BindableCollection<int>();

        public BindableCollection<int> ServerPorts
        {
            get { return serverPorts; }
            set
            {
                if (object.Equals(ServerPorts, value))
                    return;
                serverPorts = value;
                NotifyOfPropertyChange(() => ServerPorts);
            }
        }

        private string curServerIP = "127.0.0.1";
        /// <summary>
        /// 当前IP
        /// </summary>
        public string CurServerIP
        {
            get { return curServerIP; }
            set
            {
                // Ordinal comparison, so a value that differs only in case still counts as a
                // change.
                if (string.Equals(curServerIP, value, System.StringComparison.Ordinal))
                    return;
                curServerIP = value;
                NotifyOfPropertyChange(() => CurServerIP);
            }
        }

        private int curServerPort = 5000;

        public int CurServerPort
        {
            get { return curServerPort; }
            set
            {
                if (curServerPort == value)
                    return;
                curServerPort = value;
                NotifyOfPropertyChange(() => CurServerPort);
            }
        }
    }
}
