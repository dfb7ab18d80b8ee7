/*
 * Draws per-cell voltages as bars scaled against the highest reading. Each UpdateCellViewMsg
 * published on the event aggregator reaches Handle, which loads the message's voltages into the
 * bound Cells collection and records the largest one in max. SetData then sets each bar's height
 * as its share of that max times the view height. Changing MRenderSize also reruns SetData, so the
 * heights follow the view's size.
 */
using DALTANO.Bean;
using Stylet;
using StyletIoC;
using System;
using System.Collections.Generic;

namespace DALTANO.Views
{
    public class CellsCharViewModel : Screen, IHandle<UpdateCellViewMsg>
    {
        private BindableCollection<Cell> _cells = new BindableCollection<Cell>();
        private System.Windows.Size mRenderSize;
        /// <summary>
        /// Highest voltage among the valid entries of the latest message. Handle writes it and
        /// SetData reads it as the scale for every bar.
        /// </summary>
        private double max = 0;

        public BindableCollection<Cell> Cells
        {
            get { return _cells; }
            set
            {
                if (Equals(Cells, value))
                    return;

                _cells = value;
                NotifyOfPropertyChange(() => Cells);
            }
        }

        /// <summary>
        /// Subscribing here is what routes UpdateCellViewMsg instances to Handle for the whole life
        /// of this view model.
        /// </summary>
        public CellsCharViewModel(IEventAggregator eventAggregator) {
            eventAggregator.Subscribe(this);
        }


        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
        }

        /// <summary>
        /// A changed size reruns SetData at once with the current max. Setting the same size again
        /// does nothing.
        /// </summary>
        public System.Windows.Size MRenderSize
        {
            get { return mRenderSize; }
            set {
                if (mRenderSize == value)
                    return;
                mRenderSize = value;
                NotifyOfPropertyChange(() => MRenderSize);
                SetData();
            }
        }

        //处理单体数据
        public void Handle(UpdateCellViewMsg msg)
        {
            // Read directly from View, so the view must already be attached when the first message
            // arrives.
            MRenderSize = View.RenderSize;
            // A message with no voltages leaves the bars as they are, as in the cells view.
            if (msg.data == null)
                return;
            // Reset on every message so that an earlier, higher reading cannot outlast a later
            // drop.
            max = 0;
            // A new cell count rebuilds the collection; the same count updates the existing Cell
            // objects in place, so bound bars are reused. Only the first dataSize entries are
            // valid.
            if (Cells.Count != msg.dataSize)
            {
                Cells.Clear();
                for (int i = 0; i < msg.dataSize; i++)
                {
                    short cell = msg.data[i];
                    Cell c = new Cell();
                    c.CellIndex = (i + 1);
                    c.Voltage = cell;
                    c.MaxHeight = MRenderSize.Height;
                    Cells.Add(c);
                    // The first entry seeds max, so the result holds even when every reading is
                    // negative. For example, 3310, 3295, 3402 gives 3402.
                    if (i == 0)
                    {
                        max = cell;
                    }
                    else if (cell > max)
                    {
                        max = cell;
                    }


                }
            }
            else
            {
                for (int i = 0; i < msg.dataSize; i++)
                {
                    short cell = msg.data[i];
                    Cells[i].Voltage = cell;
                    Cells[i].MaxHeight = MRenderSize.Height;
                    if (i == 0)
                    {
                        max = cell;
                    }
                    else if (cell > max)
                    {
                        max = cell;
                    }
                }
            }
            SetData();

        }


        /// <summary>
        /// Sets each bar's CellHeight so the highest voltage fills its cell's MaxHeight. A null
        /// voltage counts as 0.
        /// </summary>
        private void SetData()
        {
            for (int i = 0; i < Cells.Count; i++)
            {
                // With no positive reading (max 0 or less) the bars are drawn at height 0.
                // Example: 3300/3400 * 200 = 194.1.
                double per = max > 0 ? 1.0 * Cells[i].Voltage.GetValueOrDefault() / max : 0;
                Cells[i].CellHeight = per * Cells[i].MaxHeight;
            }
        }
    }
}
