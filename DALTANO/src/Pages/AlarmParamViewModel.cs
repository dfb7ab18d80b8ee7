/*
 * Backs an editable table of BMSDataItem rows that is loaded from and saved to a JSON file. Open
 * and Save As pick a file with a dialog on the calling thread. The file work then runs on a
 * thread-pool task, with ShowLoading raised before the task and cleared at its end. ParamFile
 * keeps the last successfully opened path, which Save reuses. New rows continue the address
 * sequence of the last row, and rows are removed from the end.
 */
using DALTANO.Bean;
using Microsoft.Win32;
using Newtonsoft.Json;
using Stylet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DALTANO.Pages
{
    public class AlarmParamViewModel : Screen
    {
        /// <summary>
        /// Starts as an empty collection, so the row commands work before any file is opened; Open
        /// later replaces the whole collection.
        /// </summary>
        private BindableCollection<BMSDataItem> _BMSDataItems = new BindableCollection<BMSDataItem>();

        private string _ParamFile;
        public string ParamFile
        {
            get => _ParamFile;
            set
            {
                // Ordinal comparison, so a change is raised only when the path text really
                // differs, letter case included.
                if (String.Equals(_ParamFile, value, StringComparison.Ordinal))
                    return;
                _ParamFile = value;
                this.OnPropertyChanged(nameof(ParamFile));
            }
        }

        private bool _ShowLoading;

        public bool ShowLoading
        {
            get => _ShowLoading;
            set
            {
                if (_ShowLoading == value) return;
                _ShowLoading = value;
                OnPropertyChanged(nameof(ShowLoading));
            }
        }

        public BindableCollection<BMSDataItem> BMSDataItems
        {
            get => _BMSDataItems;
            set
            {
                // Setting the collection that is already held raises no change.
                if (Equals(BMSDataItems, value))
                {
                    return;
                }
                _BMSDataItems = value;
                OnPropertyChanged(nameof(BMSDataItems));
            }
        }
        /// <summary>
        /// Group labels offered for the rows of this table. Because the array is static and
        /// settable, every instance of this view model shares it.
        /// </summary>
        public static string[] Groups { get; set; } = new string[] { "LevelA", "LevelB", "LevelC", "LevelD", "LevelE" };
        public void OnOpen()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "配置文件|*.json";
            // ShowDialog returns false when the dialog is cancelled; then nothing is loaded and
            // ShowLoading stays off.
            if (ofd.ShowDialog().Value)
            {
                ShowLoading = true;
                // The read and parse run off the UI thread. Open clears ShowLoading itself, so the
                // task is not awaited.
                Task.Run(() =>
                {
                    Open(ofd.FileName);
                });
            }
        }

        private void Open(string file)
        {
            try
            {
                // The whole file is read into memory as one JSON text, which is expected to be an
                // array of BMSDataItem.
                StreamReader sr = new StreamReader(file);
                string json = sr.ReadToEnd();
                sr.Close();

                // Replacing the whole collection raises a change for BMSDataItems, so the view
                // rebinds to the new list. An empty file gives no list and counts as unreadable.
                BMSDataItems = JsonConvert.DeserializeObject<BindableCollection<BMSDataItem>>(json) ?? throw new InvalidDataException();
                // ParamFile is set only after a successful read, so a bad file never becomes the
                // target of Save.
                ParamFile = file;
            }
            catch (Exception ex)
            {
                // The message box goes through the UI thread because this method runs on a
                // thread-pool task. A failed read leaves the current rows and ParamFile as they
                // were.
                Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show("Open Failed! " + ex.Message, "", ZdfFlatUI.EnumPromptType.Error); });
            }
            // This runs after both success and a reported failure, so the loading indicator
            // always clears.
            ShowLoading = false;
        }


        public void OnSave()
        {
            ShowLoading = true;
            Task.Run(() =>
            {
                // Saves to the last opened file. If nothing has been opened, ParamFile is null and
                // the save fails with a message.
                Save(ParamFile);
            });
        }
        public void OnSaveAs()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "配置文件|*.json";
            if (sfd.ShowDialog().Value)
            {
                ShowLoading = true;
                Task.Run(() =>
                {
                    // Save As writes to the chosen path but leaves ParamFile unchanged, so a later
                    // Save still targets the last opened file.
                    Save(sfd.FileName);
                });
            }
        }
        private void Save(string file)
        {
            try
            {
                // Before serializing, each row's Key is copied from KeyCh, Value is set to 0, and
                // Value2 and IsEquals are set to null. This is done on the rows held in the
                // collection, not on copies, so those fields stay reset after the save.
                for (int i = 0; i < BMSDataItems.Count; i++)
                {
                    BMSDataItems[i].Key = BMSDataItems[i].KeyCh;
                    BMSDataItems[i].Value = 0.0f;
                    BMSDataItems[i].Value2 = null;
                    BMSDataItems[i].IsEquals = null;
                }
                // The collection is written as one JSON array, the same shape that Open reads
                // back.
                string json = JsonConvert.SerializeObject(BMSDataItems);
                // The false argument overwrites an existing file instead of appending to it.
                using (StreamWriter sw = new StreamWriter(file, false))
                {
                    sw.Write(json);
                }

            }
            catch (Exception ex)
            {
                Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show("Save Failed! " + ex.Message, "", ZdfFlatUI.EnumPromptType.Error); });
            }
            // Cleared on both the success path and the failure path, just as in Open.
            ShowLoading = false;
        }

        private BMSDataItem _CurItem;

        /// <summary>
        /// Holds the selected row and raises a change only when a different item is set.
        /// </summary>
        public BMSDataItem CurItem
        {
            get => _CurItem;
            set
            {
                if (Equals(_CurItem, value))
                {
                    return;
                }
                _CurItem = value;
                OnPropertyChanged(nameof(CurItem));
            }
        }
        public void OnAddRow()
        {
            // An empty table gets a first row with default values, as there is no last row to
            // copy from.
            if (BMSDataItems.Count == 0)
            {
                BMSDataItems.Add(new BMSDataItem());
                return;
            }
            // The new row continues from the last one, and Index always goes up by one. Below
            // address 32 the address advances and the offset restarts at 0; from 32 on, the
            // address stays and the offset advances. For example, a last row with Addr 5 gives
            // Addr 6 and offset 0, and a last row with Addr 32 and offset 3 gives Addr 32 and
            // offset 4.
            BMSDataItem last = BMSDataItems[BMSDataItems.Count - 1];
            BMSDataItem toAdd = new BMSDataItem();
            toAdd.Index = last.Index + 1;
            if (last.Addr < 32)
            {
                toAdd.Addr = last.Addr + 1;
                toAdd.AddrOffset = 0;
            }
            else
            {
                toAdd.Addr = last.Addr;
                toAdd.AddrOffset = last.AddrOffset + 1;
            }
            BMSDataItems.Add(toAdd);
        }
        public void OnDeleteRow()
        {
            // Does nothing when the table is empty.
            if (BMSDataItems == null || BMSDataItems.Count == 0)
            {
                return;
            }
            // Always removes the last row, whatever row is selected.
            BMSDataItem last = BMSDataItems[BMSDataItems.Count - 1];
            BMSDataItems.Remove(last);
        }
    }
}
