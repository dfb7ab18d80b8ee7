/*
 * Describes a CAN adapter by a numeric device type plus a flag for the dual-channel model, where a
 * type of 0 selects that model with a fixed type. Both properties notify listeners only when their
 * values change.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Comm
{
    public class CanDevice : INotifyPropertyChanged
    {
        private bool _isCANalyst_II;
        private uint _devType;

        [field:NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setters run before anyone can subscribe, so no events are seen from construction.
        /// </summary>
        public CanDevice(uint devType)
        {
            // For example, new CanDevice(0) ends with DevType 4 and IsCANalyst_II true, while new
            // CanDevice(3) keeps DevType 3 and leaves the flag false.
            if (devType == 0u)
            {
                DevType = 4u;
                IsCANalyst_II = true;
                return;
            }

            DevType = devType;
            IsCANalyst_II = false;
        }

        /// <summary>
        /// 是否是一拖二
        /// </summary>
        public bool IsCANalyst_II
        {
            get { return _isCANalyst_II; }
            set
            {
                if (_isCANalyst_II == value) return;
                _isCANalyst_II = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 设备类型
        /// </summary>
        public uint DevType
        {
            get { return _devType; }
            set
            {
                if (_devType == value) return;
                _devType = value;
                OnPropertyChanged();
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
