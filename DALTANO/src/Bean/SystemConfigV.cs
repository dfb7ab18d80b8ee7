/*
 * Keeps eight integer settings as properties that notify listeners on change, built either blank
 * or from a Newtonsoft JObject. The JSON constructor reads each entry by its exact key name,
 * converts the entry's text to Int32 and stores it through the matching setter. Each setter
 * compares against the stored value and raises PropertyChanged only on a real change. The type has
 * the same shape as the other setting classes here, so bound views see one notification per
 * setting that differs.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace DALTANO.Bean
{
    public class SystemConfigV:INotifyPropertyChanged
    {
        /// <summary>
        /// All eight settings stay zero until set.
        /// </summary>
        public SystemConfigV() { }
        public SystemConfigV(JObject obj)
        {
            // Each lookup needs the key spelled exactly as written; a missing key throws
            // NullReferenceException from ToString. A value whose text is not an integer, such as
            // 2.5, throws FormatException. Values assigned before the failing key remain set. A
            // JSON number 7 and a JSON string "7" both give 7.
            Ex_ov = Convert.ToInt32(obj["Ex_ov"].ToString());
            Prechg = Convert.ToInt32(obj["Prechg"].ToString());
            Uv_nochg = Convert.ToInt32(obj["Uv_nochg"].ToString());
            Ov_t = Convert.ToInt32(obj["Ov_t"].ToString());
            Ov_r = Convert.ToInt32(obj["Ov_r"].ToString());
            Balv = Convert.ToInt32(obj["Balv"].ToString());
            Uv_t = Convert.ToInt32(obj["Uv_t"].ToString());
            Uv_r = Convert.ToInt32(obj["Uv_r"].ToString());
        }

        /// <summary>
        /// These are the backing fields for the eight properties, declared in the same order the
        /// constructor assigns them.
        /// </summary>
        private int ex_ov;
        private int prechg;
        private int uv_nochg;
        private int ov_t;
        private int ov_r;
        private int balv;
        private int uv_t;
        private int uv_r;

        /// <summary>
        /// The attribute targets the event's hidden backing field, so subscriber lists are skipped
        /// by field-based serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public int Ex_ov
        {
            get
            {
                return this.ex_ov;
            }
            set
            {
                // Assigning the current value returns here without raising an event, and every
                // setter below repeats this check.
                if (this.ex_ov == value)
                    return;
                this.ex_ov = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Ex_ov)));
            }
        }
        public int Prechg {
            get
            {
                return this.prechg;
            }
            set
            {
                if (this.prechg == value)
                    return;
                this.prechg = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Prechg)));
            }
        }
        public int Uv_nochg {
            get
            {
                return this.uv_nochg;
            }
            set
            {
                if (this.uv_nochg == value)
                    return;
                this.uv_nochg = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Uv_nochg)));
            }
        }
        public int Ov_t {
            get
            {
                return this.ov_t;
            }
            set
            {
                if (this.ov_t == value)
                    return;
                this.ov_t = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Ov_t)));
            }
        }
        public int Ov_r {
            get
            {
                return this.ov_r;
            }
            set
            {
                if (this.ov_r == value)
                    return;
                this.ov_r = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Ov_r)));
            }
        }
        public int Balv {
            get
            {
                return this.balv;
            }
            set
            {
                if (this.balv == value)
                    return;
                this.balv = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Balv)));
            }
        }
        public int Uv_t {
            get
            {
                return this.uv_t;
            }
            set
            {
                if (this.uv_t == value)
                    return;
                this.uv_t = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Uv_t)));
            }
        }
        public int Uv_r {
            get
            {
                return this.uv_r;
            }
            set
            {
                if (this.uv_r == value)
                    return;
                // The field is stored before the event is raised, so handlers that read Uv_r see
                // the new value.
                this.uv_r = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Uv_r)));
            }
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // Reading the delegate once into a local keeps a concurrent unsubscribe from leaving
            // it null between the test and the call.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, eventArgs);
        }
    }
}
