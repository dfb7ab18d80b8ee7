/*
 * Keeps a master list of serial numbers and a filtered copy, bound to the view, that shows only
 * those containing the search text. Numbers arrive one at a time through AddSerialNumber, which
 * skips duplicates and filters each new number at once. A change to the text triggers a delayed
 * refilter of the whole list on the UI thread. AddToUpdateList publishes the selected number
 * together with this instance's ControlID so receivers can tell where it came from.
 */
using GinkgoControl.Bean;
using Stylet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GinkgoControl.Views.SearchView
{
    public class SerialNumberViewModel : Screen
    {
        private string controlID;
        /// <summary>
        /// 控件ID
        /// </summary>
        public string ControlID
        {
            get { return controlID; }
            set
            {
                if (string.Equals(controlID, value, StringComparison.Ordinal))
                    return;
                controlID = value;
                NotifyOfPropertyChange(() => ControlID);
            }
        }

        private IEventAggregator eventAggregator;

        private string curSearchText = "";
        /// <summary>
        /// 搜索框条目
        /// </summary>
        public string SearchText
        {
            get { return curSearchText; }
            set
            {
                if (string.Equals(curSearchText, value, StringComparison.Ordinal))
                    return;
                curSearchText = value;
                NotifyOfPropertyChange(() => SearchText);
            }
        }

        /// <summary>
        /// 当前密文SN
        /// </summary>
        private string curSN;

        public string CurSN
        {
            get { return curSN; }
            set
            {
                if (string.Equals(curSN, value, StringComparison.Ordinal))
                    return;
                curSN = value;
                NotifyOfPropertyChange(() => CurSN);
            }
        }

        private Stylet.BindableCollection<string> serialNumbers = new BindableCollection<string>();
        
        public Stylet.BindableCollection<string> SerialNumbers
        {
            get {return serialNumbers; }
            set
            {
                if (object.Equals(SerialNumbers, value))
                    return;
                serialNumbers = value;
                NotifyOfPropertyChange(() => SerialNumbers);
            }
        }

        private Stylet.BindableCollection<string> allSerialNumbers = new BindableCollection<string>();

        /// <summary>
        /// Master list of every distinct number added; SerialNumbers shows only the subset that
        /// matches SearchText.
        /// </summary>
        private Stylet.BindableCollection<string> AllSerialNumbers
        {
            get {return allSerialNumbers; }
            set
            {
                if (object.Equals(AllSerialNumbers, value))
                    return;
                allSerialNumbers = value;
                NotifyOfPropertyChange(() => AllSerialNumbers);
            }
        }

        public SerialNumberViewModel(IEventAggregator eventAggregator)
        {
            // A new GUID per instance, formatted without hyphens, identifies this view in the
            // messages it publishes.
            this.ControlID = Guid.NewGuid().ToString("N");
            this.eventAggregator = eventAggregator;
        }

        /// <summary>
        /// 搜索文本改变
        /// </summary>
        public void SearchTextChanged()
        {
            // There is nothing to filter while the master list is empty, and a null text would
            // make IndexOf throw, so both cases return early.
            if (AllSerialNumbers.Count == 0 || SearchText == null)
                return;

            // Runs the wait off the UI thread so typing is not blocked.
            Task.Run(() => { Search(); });
        }

        void Search()
        {
            // Waits 200 ms; SearchText is read afterwards inside the UI lambda, so the filter uses
            // the text as it stands then, not as it was when this search started.
            Thread.Sleep(200);
            // Filtering and refilling run together on the UI thread, where both lists change, so
            // overlapping searches and added numbers cannot interleave.
            Execute.OnUIThread(() =>
            {
                // IndexOf is case-sensitive, and an empty text matches every entry. Example: with
                // A100 and B200 in the list, "00" keeps both and "A" keeps only A100.
                List<string> matches = AllSerialNumbers.Where(x => x.IndexOf(SearchText) >= 0).ToList<string>();

                SerialNumbers.Clear();

                SerialNumbers.AddRange(matches);
            });
        }

        /// <summary>
        /// 添加到升级列表
        /// </summary>
        public void AddToUpdateList()
        {
            // CurSN is sent as it stands, which is null if nothing has been selected yet.
            eventAggregator.Publish(new SerialNumberChangedMsg(ControlID, CurSN));
        }

        /// <summary>
        /// 条目改变
        /// </summary>
        public void SnSelectionChanged()
        {
            
        }

        /// <summary>
        /// Empties both lists but keeps the search text, so numbers added later are still filtered
        /// by it.
        /// </summary>
        public void ClearData()
        {
            AllSerialNumbers.Clear();
            SerialNumbers.Clear();
        }

        public void AddSerialNumber(string sn)
        {
            // Duplicates are checked against the master list, and the filtered list only takes a
            // number that matches the search text.
            for (int i = 0;i < AllSerialNumbers.Count;i++)
            {
                if (AllSerialNumbers[i].Equals(sn))
                    return;
            }

            AllSerialNumbers.Add(sn);
            // A null text lets every new number through, matching an unfiltered view.
            if (SearchText == null || sn.IndexOf(SearchText) >= 0)
                SerialNumbers.Add(sn);
        }
    }
}
