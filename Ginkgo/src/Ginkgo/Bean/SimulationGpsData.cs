/*
 * One line of a simulation data file, stored as BaseData and extended with an error kind and a
 * brush for its text. Both setters raise a change notification only when the new value differs,
 * and the text starts out black.
 */
using System.Windows.Media;

using Comm;
using Stylet;
using GinkgoControl;

namespace Ginkgo.Bean
{
    public class SimulationGpsData : BaseData
    {
        private SimulationGpsDataErrType _errType;
        private SolidColorBrush _txetColor = Brushes.Black;

        public SimulationGpsDataErrType ErrType
        {
            get { return _errType; }
            set
            {
                if (_errType == value) return;
                _errType = value;
                NotifyOfPropertyChange(() => ErrType);
            }
        }
        public SolidColorBrush TxetColor
        {
            get { return _txetColor; }
            set
            {
                if (Equals(_txetColor, value)) return;
                _txetColor = value;
                NotifyOfPropertyChange(() => TxetColor);
            }
        }
    }

}
