/*
 * Holds eight integer settings as change-notifying properties, created either empty or from a
 * Newtonsoft JObject. The JSON constructor looks up each value by its exact key, turns its text
 * into an Int32 and assigns it through the public setter. The setter's equality check and event
 * call therefore run during construction, though no handler can be attached to a new instance yet.
 * After construction, each setter raises PropertyChanged only for a value that differs from the
 * stored one, so bound views refresh one setting at a time.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace DALTANO.Bean
{
    public class SystemConfigT: INotifyPropertyChanged
    {
        /// <summary>
        /// Leaves every setting at zero and raises no events.
        /// </summary>
        public SystemConfigT() { }
        public SystemConfigT(JObject obj)
        {
            // A missing key makes the indexer return null, so ToString throws
            // NullReferenceException. Text that is not a whole number, such as 1.5, makes
            // Convert.ToInt32 throw FormatException. Construction stops at the first bad key, and
            // the settings before it are already assigned. A JSON number 12 and a JSON string "12"
            // both yield 12.
            Otc = Convert.ToInt32(obj["Otc"].ToString());
            Otcr = Convert.ToInt32(obj["Otcr"].ToString());
            Utc = Convert.ToInt32(obj["Utc"].ToString());
            Utcr = Convert.ToInt32(obj["Utcr"].ToString());
            Otd = Convert.ToInt32(obj["Otd"].ToString());
            Otdr = Convert.ToInt32(obj["Otdr"].ToString());
            Utd = Convert.ToInt32(obj["Utd"].ToString());
            Utdr = Convert.ToInt32(obj["Utdr"].ToString());
        }

        /// <summary>
        /// These are the backing fields for the eight properties, listed in the order the JSON
        /// constructor fills them.
        /// </summary>
        private int otc;
        private int otcr;
        private int utc;
        private int utcr;
        private int otd;
        private int otdr;
        private int utd;
        private int utdr;

        /// <summary>
        /// The attribute applies to the event's generated backing field, not to the event itself.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public int Otc
        {
            get
            {
                return this.otc;
            }
            set
            {
                // The early return keeps a repeated value from notifying listeners, and the other
                // seven setters use the same check.
                if (this.otc == value)
                    return;
                this.otc = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Otc)));
            }
        }
        public int Otcr {
            get
            {
                return this.otcr;
            }
            set
            {
                if (otcr == value)
                    return;
                otcr = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Otcr)));
            }
        }
        public int Utc {
            get
            {
                return this.utc;
            }
            set
            {
                if (this.utc == value)
                    return;
                this.utc = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Utc)));
            }
        }
        public int Utcr {
            get
            {
                return this.utcr;
            }
            set
            {
                if (this.utcr == value)
                    return;
                this.utcr = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Utcr)));
            }
        }
        public int Otd {
            get
            {
                return this.otd;
            }
            set
            {
                if (this.otd == value)
                    return;
                this.otd = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Otd)));
            }
        }
        public int Otdr {
            get
            {
                return this.otdr;
            }
            set
            {
                if (this.otdr == value)
                    return;
                this.otdr = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Otdr)));
            }
        }
        public int Utd {
            get
            {
                return this.utd;
            }
            set
            {
                if (this.utd == value)
                    return;
                this.utd = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Utd)));
            }
        }
        public int Utdr {
            get
            {
                return this.utdr;
            }
            set
            {
                if (this.utdr == value)
                    return;
                this.utdr = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Utdr)));
            }
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // The delegate is read once into a local, so a handler removed concurrently cannot
            // turn it null between the test and the invocation. With no subscribers the call does
            // nothing.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, eventArgs);
        }
    }
}
