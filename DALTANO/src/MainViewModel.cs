/*
 * Main window view model for a battery management tool. It holds the child page view models that
 * the container injects, and it owns one static link to the device: serial, CAN or TCP, chosen in
 * a dialog. It starts and stops single-device or rotating multi-device acquisition through the BMS
 * page, and opens the settings, history, alarm, monitor and firmware-download dialogs. The static
 * members Comm, Com_Type, BMSID and CellCount are shared with the static frame-parsing and
 * register-write helpers, so a link must be created through CreateCommObject before those helpers
 * run. Over TCP it also sends a periodic heartbeat and keeps a list of online serial numbers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Comm;
using DALTANO.Bean;
using DALTANO.Pages;
using DALTANO.Views;
using Newtonsoft.Json;
using Stylet;
using StyletIoC;
using ZdfFlatUI;
using IContainer = StyletIoC.IContainer;

namespace DALTANO
{
	/// <summary>
	/// Subscribed to the event aggregator in the constructor, so it receives StopMsg and
	/// AddDeviceMsg published elsewhere.
	/// </summary>
	public class MainViewModel : Screen, IHandle<StopMsg>, IHandle, IHandle<AddDeviceMsg>
	{
		/// <summary>
		/// Each child page property raises a change notice only when a different instance is
		/// assigned. Assigning the same object again is ignored.
		/// </summary>
		public PackeViewModel _PackeView
		{
			get
			{
				return this._Packeview;
			}
			set
			{
				if (object.Equals(this._Packeview, value))
				{
					return;
				}
				this._Packeview = value;
				base.OnPropertyChanged("_PackeView");
			}
		}

		public BmsViewModel _BmsView
		{
			get
			{
				return this._Bmsview;
			}
			set
			{
				if (object.Equals(this._Bmsview, value))
				{
					return;
				}
				this._Bmsview = value;
				base.OnPropertyChanged("_BmsView");
			}
		}

		public CellsViewModel _CellsView
		{
			get
			{
				return this._Cellsview;
			}
			set
			{
				if (object.Equals(this._Cellsview, value))
				{
					return;
				}
				this._Cellsview = value;
				base.OnPropertyChanged("_CellsView");
			}
		}

		public TestViewModel _TestView
		{
			get
			{
				return this._Testview;
			}
			set
			{
				if (object.Equals(this._Testview, value))
				{
					return;
				}
				this._Testview = value;
				base.OnPropertyChanged("_TestView");
			}
		}

		public ZhongYingViewModel _ZhongYingView
		{
			get
			{
				return this._ZhongYingview;
			}
			set
			{
				if (object.Equals(this._ZhongYingview, value))
				{
					return;
				}
				this._ZhongYingview = value;
				base.OnPropertyChanged("_ZhongYingView");
			}
		}

		public JwViewModel _JwViewModel
		{
			get
			{
				return this._Jwviewmodel;
			}
			set
			{
				if (object.Equals(this._Jwviewmodel, value))
				{
					return;
				}
				this._Jwviewmodel = value;
				base.OnPropertyChanged("_JwViewModel");
			}
		}

		public PrintViewModel _PringView
		{
			get
			{
				return this._Pringview;
			}
			set
			{
				if (object.Equals(this._Pringview, value))
				{
					return;
				}
				this._Pringview = value;
				base.OnPropertyChanged("_PringView");
			}
		}

		public CellsCharViewModel _CellsCharViewModel
		{
			get
			{
				return this._CellsCharviewmodel;
			}
			set
			{
				if (object.Equals(this._CellsCharviewmodel, value))
				{
					return;
				}
				this._CellsCharviewmodel = value;
				base.OnPropertyChanged("_CellsCharViewModel");
			}
		}

		public LevelAlarmViewModel _LevelAlarm
		{
			get
			{
				return this._Levelalarm;
			}
			set
			{
				if (object.Equals(this._Levelalarm, value))
				{
					return;
				}
				this._Levelalarm = value;
				base.OnPropertyChanged("_LevelAlarm");
			}
		}

		public string Version
		{
			get
			{
				return this._version;
			}
			set
			{
				if (string.Equals(this._version, value, StringComparison.Ordinal))
				{
					return;
				}
				this._version = value;
				base.OnPropertyChanged("Version");
			}
		}

		/// <summary>
		/// Only the Packe, BMS and level-alarm pages get InitView here. The other pages are stored
		/// as they come from the container. Subscribe must run before any StopMsg is published, or
		/// the handler below never sees it.
		/// </summary>
		public MainViewModel(IContainer container, IWindowManager windowManager, PackeViewModel packeView, BmsViewModel bmsView, CellsViewModel cellsView, TestViewModel testView, ZhongYingViewModel zhongYingView, JwViewModel jwViewModel, PrintViewModel printView, LevelAlarmViewModel lAlarmView, IEventAggregator eventAggregator)
		{
			this._container = container;
			this._windowManager = windowManager;
			this._PackeView = packeView;
			this._PackeView.InitView();
			this._BmsView = bmsView;
			this._BmsView.InitView();
			this._CellsView = cellsView;
			this._TestView = testView;
			this._ZhongYingView = zhongYingView;
			this._PringView = printView;
			this._JwViewModel = jwViewModel;
			this._LevelAlarm = lAlarmView;
			this._LevelAlarm.InitView();
			this.eventAggregator = eventAggregator;
			eventAggregator.Subscribe(this);
			this.notifiaction = new Notifiaction
			{
				Owner = (base.View as Window)
			};
			this.Version = "V" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
			// Fills the 15 device slots that the multi-device rotation and CheckDevice index into.
			this.InitDeviceData();
		}

		/// <summary>
		/// Static, so every instance and the static helpers share the one active link.
		/// CreateCommObject replaces it, and PreAnalysisBMSData reads its runtime type.
		/// </summary>
		public static IComm Comm { get; set; }

		/// <summary>
		/// A new CommViewModel is resolved from the container for each call. Only a dialog result
		/// of true builds a link. Cancel or close returns false and leaves any old link in place.
		/// </summary>
		public bool OpenCommView()
		{
			CommViewModel viewModel = this._container.Get<CommViewModel>(null);
			bool result;
			if (this._windowManager.ShowDialog(viewModel) == true)
			{
				this.CreateCommObject(viewModel);
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// The old link is disconnected before a new one is built. Tab 0 builds a serial link, tab
		/// 1 a CAN link, and any other tab a TCP link. ShowTCP is cleared first so that only the
		/// TCP branch leaves it set.
		/// </summary>
		public void CreateCommObject(CommViewModel wnd)
		{
			if (MainViewModel.Comm != null)
			{
				MainViewModel.Comm.Disconnection();
			}	
			this.ShowTCP = false;
			if (wnd.ActivedTabIndex == 0)
			{
				this.CommName = wnd.CurPortName1;
				MainViewModel.Comm = new SerialPortHelper(wnd.CurPortName1, wnd.CurBaudRate1, wnd.CurParity);
				MainViewModel.Com_Type = CommType.SerialPortComm;
			}
			else
			{
				if (wnd.ActivedTabIndex == 1)
				{
					this.CommName = CommViewModel.DeviceTypes[(int)wnd.CurDeviceType];
					MainViewModel.Comm = new CanHelper(new CanDevice(wnd.CurDeviceType), wnd.CurDevIndex, wnd.CurCanIndex, wnd.CurBaudRate);
					MainViewModel.Com_Type = CommType.CanComm;
				}
				else
				{
					this.CommName = wnd.ClientInfo;
					MainViewModel.Comm = new TCPHelper(wnd.CurServerIP, wnd.CurServerPort);
					// Over TCP the start button switches to one-shot manual acquisition, not the
					// continuous start/stop mode.
					this.IsAutoDc = false;
					this.ShowTCP = true;
					this.Auth = wnd.Auth;
					MainViewModel.Com_Type = CommType.TcpComm;
				}
			}
			// The static values feed the helpers and other dialogs. The instance mirrors exist so
			// the window can bind to them with change notices.
			MainViewModel.BMSID = wnd.BMSID;
			this.BMS_ID = wnd.BMSID;
			MainViewModel.CellCount = wnd.CellCount;
			this.Cell_Count = wnd.CellCount;
			MainViewModel.DataItemCount = wnd.DataItemCount;
			this.Connection();
			// The heartbeat timer and the serial-number query run only for TCP, after the connect
			// attempt.
			if (this.ShowTCP)
			{
				this.InitTcp();
				this.GetSN();
			}
		}

		/// <summary>
		/// The comparison is false-equal only when a link exists and failed to connect, so a
		/// missing link shows no message. CommState then becomes null with no link, or the link's
		/// IsConnected. On success the test page is asked for version and serial number.
		/// </summary>
		public void Connection()
		{
			if (MainViewModel.Comm?.Connection() == false)
			{
				ZMessageBox.Show(MainViewModel.Comm.Err);
			}
			this.CommState = MainViewModel.Comm?.IsConnected;
			if (this.CommState == true)
			{
				this._TestView.OnGetVersionAndSN();
			}
		}

		public void Disconnection()
		{
			if (MainViewModel.Comm != null)
			{
				MainViewModel.Comm.Disconnection();
				this.CommState = MainViewModel.Comm.IsConnected;
			}
		}

		/// <summary>
		/// The child pages refresh their own texts before the resource dictionary is swapped.
		/// </summary>
		public void OnLanguageSwitching()
		{
			ResourceDictionary resourceDictionary = null;
			// Each click flips LangIsDef first. Then true loads Chinese, and false loads English.
			MainViewModel.LangIsDef = !MainViewModel.LangIsDef;
			if (MainViewModel.LangIsDef)
			{
				resourceDictionary = new ResourceDictionary
				{
					Source = new Uri("/Lang/zh_CN.xaml", UriKind.Relative)
				};
			}
			else
			{
				resourceDictionary = new ResourceDictionary
				{
					Source = new Uri("/Lang/En.xaml", UriKind.Relative)
				};
			}
			this._BmsView.SetLanguage();
			this._LevelAlarm.SetLanguage();
			this._PackeView.SetLanguage();
			int index = 0;
			// The first merged dictionary whose source contains "Lang" past position 0 is
			// replaced. For example, "/Lang/En.xaml" matches at index 1. If none matches, index
			// stays 0 and the first merged dictionary is removed.
			for (int i = 0; i < Application.Current.Resources.MergedDictionaries.Count; i++)
			{
				if (Application.Current.Resources.MergedDictionaries[i].Source != null && Application.Current.Resources.MergedDictionaries[i].Source.OriginalString.IndexOf("Lang") > 0)
				{
					index = i;
					break;
				}
			}
			Application.Current.Resources.MergedDictionaries.RemoveAt(index);
			Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
		}

		/// <summary>
		/// True gives continuous acquisition that toggles between Start and Stop. False runs a
		/// single manual acquisition on a background task. Defaults to true, and a TCP link sets it
		/// to false.
		/// </summary>
		public bool IsAutoDc
		{
			get
			{
				return this._isAutoDc;
			}
			set
			{
				if (this._isAutoDc != value)
				{
					this._isAutoDc = value;
					base.OnPropertyChanged("IsAutoDc");
				}
			}
		}

		public bool NeedSaveData
		{
			get
			{
				return this._needSaveData;
			}
			set
			{
				if (this._needSaveData != value)
				{
					this._needSaveData = value;
					base.OnPropertyChanged("NeedSaveData");
				}
			}
		}

		public string StartMenuImg
		{
			get
			{
				return this._startMenuImg;
			}
			set
			{
				if (string.Equals(this._startMenuImg, value, StringComparison.Ordinal))
				{
					return;
				}
				this._startMenuImg = value;
				base.OnPropertyChanged("StartMenuImg");
			}
		}

		public string StartMenuText
		{
			get
			{
				return this._startMenuText;
			}
			set
			{
				if (string.Equals(this._startMenuText, value, StringComparison.Ordinal))
				{
					return;
				}
				this._startMenuText = value;
				base.OnPropertyChanged("StartMenuText");
			}
		}

		public bool CanOnClickStartMenu
		{
			get
			{
				return this._canOnClickStartMenu;
			}
			set
			{
				if (this._canOnClickStartMenu != value)
				{
					this._canOnClickStartMenu = value;
					base.OnPropertyChanged("CanOnClickStartMenu");
				}
			}
		}

		/// <summary>
		/// While the BMS page is busy, PreStart is skipped so that a running acquisition can always
		/// be stopped. Otherwise PreStart may open the link dialog, and the click ends if no link
		/// results.
		/// </summary>
		public void OnClickStartMenu()
		{
			if (this._BmsView.IsBusy || this.PreStart())
			{
				this._TestView.OnGetVersionAndSN();
				if (this.IsAutoDc)
				{
					if (!this._BmsView.IsBusy)
					{
						this.Start();
					}
					else
					{
						this.Stop();
					}
				}
				else
				{
					// ShowLoading is set from the pool thread and brackets the whole manual run.
					Task.Run(delegate
					{
						this.ShowLoading = true;
						this._BmsView.手动采集();
						this.ShowLoading = false;
					});
				}
			}
		}

		/// <summary>
		/// The dialog opens only when there is no link or it is down. The result comes from
		/// CommState, so a cancelled dialog or a failed connect gives false.
		/// </summary>
		private bool PreStart()
		{
			if (MainViewModel.Comm == null || !MainViewModel.Comm.IsConnected)
			{
				this.OpenCommView();
			}
			return this.CommState == true;
		}

		/// <summary>
		/// Start and Stop keep IsBusy, the multi-start button and the start icon in step with the
		/// BMS page's acquisition.
		/// </summary>
		private void Start()
		{
			this.IsBusy = true;
			this.CanOnClickMulStartMenu = false;
			this.StartMenuImg = "Image/Stop_32x32.png";
			this._CellsView.InitState();
			this._BmsView.开始采集();
		}

		private void Stop()
		{
			this.IsBusy = false;
			this.CanOnClickMulStartMenu = true;
			this.StartMenuImg = "Image/Play_32x32.png";
			this._BmsView.停止采集();
		}

		public void OpenParamWnd()
		{
			ParamViewModel viewModel = this._container.Get<ParamViewModel>(null);
			this._windowManager.ShowDialog(viewModel);
		}

		public void OpenHistoryView()
		{
			HistoryViewModel viewModel = this._container.Get<HistoryViewModel>(null);
			viewModel.RefreshDbFiles();
			this._windowManager.ShowDialog(viewModel);
		}

		/// <summary>
		/// Any running acquisition is stopped before the dialog, which gets the current link, BMS
		/// id and cell count.
		/// </summary>
		public void OpenAlarmView()
		{
			if (this.IsBusy)
			{
				this.Stop();
			}
			if (!this.PreStart())
			{
				return;
			}
			// Alarm settings are not offered over TCP; checked after PreStart, which may open the
			// link dialog where TCP can be chosen.
			if (MainViewModel.Comm is TCPHelper)
			{
				return;
			}
			AlarmViewModel alarmViewModel = this._container.Get<AlarmViewModel>(null);
			alarmViewModel.Comm = MainViewModel.Comm;
			alarmViewModel.BMSID = MainViewModel.BMSID;
			alarmViewModel.CellCount = MainViewModel.CellCount;
			this._windowManager.ShowDialog(alarmViewModel);
		}

		/// <summary>
		/// The prompt language follows LangIsDef. Returns true only when the user confirms and a
		/// connected link exists afterwards. Confirming also stops any running acquisition.
		/// </summary>
		private bool CnaBurn()
		{
			string msg = "";
			if (MainViewModel.LangIsDef)
			{
				msg = "确认进行升级程序?\r\n\r\n升级过程中BMS将停止工作。";
			}
			else
			{
				msg = "Confirm to enter the upgrade procedure?\r\n\r\nBMS will stop working during upgrade。";
			}
			bool result;
			if (this._windowManager.ShowMessageBox(msg, "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.None, MessageBoxResult.None, MessageBoxResult.None, null, null, null) == MessageBoxResult.OK)
			{
				if (this.IsBusy)
				{
					this.Stop();
				}
				if (!this.PreStart())
				{
					result = false;
				}
				else
				{
					result = true;
				}
			}
			else
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// After a 500 ms pause the device is sent the string "BootLoad". After 20 ms the port is
		/// disconnected so the YModem dialog can drive it. Every exception in this path is caught
		/// and dropped without a message.
		/// </summary>
		public void OnUART_Download()
		{
			try
			{
				// UART download is offered only when the current link is serial. Otherwise the
				// click does nothing after the confirm, and no boot command is sent.
				if (this.CnaBurn() && MainViewModel.Comm is SerialPortHelper)
				{
					Thread.Sleep(500);
					BaseData data = new BaseData
					{
						Code = CommCode.STRING,
						Data = "BootLoad"
					};
					MainViewModel.Comm.SendData(data);
					Thread.Sleep(20);
					this.Disconnection();
					YModemViewModel viewModel = this._container.Get<YModemViewModel>(null);
					// The YModem dialog gets the same serial helper object.
					viewModel.SetComm((SerialPortHelper)MainViewModel.Comm);
					this._windowManager.ShowDialog(viewModel);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// The link is matched by its runtime type name, and the dialog gets the CAN helper.
		/// </summary>
		public void OnCAN_Download()
		{
			if (this.CnaBurn())
			{
				if (MainViewModel.Comm.GetType().Name.Equals("CanHelper"))
				{
					CanDonwLoadViewModel viewModel = this._container.Get<CanDonwLoadViewModel>(null);
					viewModel.SetComm((CanHelper)MainViewModel.Comm);
					this._windowManager.ShowDialog(viewModel);
				}
			}
		}

		/// <summary>
		/// Matched by type name like the CAN case. The TCP dialog receives the link as IComm.
		/// </summary>
		public void OnTCP_Download()
		{
			if (this.CnaBurn())
			{
				if (MainViewModel.Comm.GetType().Name.Equals("TCPHelper"))
				{
					TCPViewModel viewModel = this._container.Get<TCPViewModel>(null);
					viewModel.SetComm(MainViewModel.Comm);
					this._windowManager.ShowDialog(viewModel);
				}
			}
		}

		/// <summary>
		/// Stops any running acquisition and requires a connected link before the monitor dialog
		/// opens.
		/// </summary>
		public void OnDataMonitor()
		{
			if (this.IsBusy)
			{
				this.Stop();
			}
			if (this.PreStart())
			{
				DataMonitorViewModel viewModel = this._container.Get<DataMonitorViewModel>(null);
				this._windowManager.ShowDialog(viewModel);
			}
		}

		/// <summary>
		/// Holds the 15 device slots. The same collection is handed to the BMS page when
		/// multi-device acquisition starts.
		/// </summary>
		public BindableCollection<DeviceData> DeviceDatas
		{
			get
			{
				return this._deviceDatas;
			}
			set
			{
				if (!object.Equals(this.DeviceDatas, value))
				{
					this._deviceDatas = value;
					base.OnPropertyChanged("DeviceDatas");
				}
			}
		}

		/// <summary>
		/// Starts at -1, which means no slot is selected. The rotation then begins its search at
		/// slot 0.
		/// </summary>
		public int CurDeviceIndex
		{
			get
			{
				return this._curDeviceIndex;
			}
			set
			{
				if (this._curDeviceIndex != value)
				{
					this._curDeviceIndex = value;
					base.OnPropertyChanged("CurDeviceIndex");
				}
			}
		}

		public bool IsAutoIndex
		{
			get
			{
				return this._isAutoIndex;
			}
			set
			{
				if (this._isAutoIndex != value)
				{
					this._isAutoIndex = value;
					base.OnPropertyChanged("IsAutoIndex");
				}
			}
		}

		public bool IsStartMul
		{
			get
			{
				return this._isStartMul;
			}
			set
			{
				if (this._isStartMul != value)
				{
					this._isStartMul = value;
					base.OnPropertyChanged("IsStartMul");
				}
			}
		}

		public void InitDeviceData()
		{
			for (int i = 0; i < 15; i++)
			{
				this.DeviceDatas.Add(new DeviceData
				{
					Label = (i + 1).ToString(),
					IsEnabled = false,
					IsChecked = false
				});
			}
		}

		/// <summary>
		/// The index arrives as text from the view, and int.Parse throws on non-numeric text. Every
		/// slot is unchecked before the chosen one is checked. A serial link shows data by slot
		/// index, a CAN link by the slot's label, and TCP by neither. For example, "3" selects the
		/// slot labelled "4".
		/// </summary>
		public void CheckDevice(string index)
		{
			this.CurDeviceIndex = int.Parse(index);
			for (int i = 0; i < this.DeviceDatas.Count; i++)
			{
				this.DeviceDatas[i].IsChecked = false;
			}
			this.DeviceDatas[this.CurDeviceIndex].IsChecked = true;
			this._BmsView.CurDeviceIndex = this.CurDeviceIndex;
			if (MainViewModel.Com_Type == CommType.SerialPortComm)
			{
				this._BmsView.ShowDeviceData(this.CurDeviceIndex);
			}
			else
			{
				if (MainViewModel.Com_Type == CommType.CanComm)
				{
					this._BmsView.ShowDeviceData3(this.DeviceDatas[this.CurDeviceIndex].Label);
				}
			}
		}

		public bool CanOnClickMulStartMenu
		{
			get
			{
				return this._canOnClickMulStartMenu;
			}
			set
			{
				if (this._canOnClickMulStartMenu != value)
				{
					this._canOnClickMulStartMenu = value;
					base.OnPropertyChanged("CanOnClickMulStartMenu");
				}
			}
		}

		/// <summary>
		/// Acts as a toggle. Starting needs a link unless the BMS page is already busy, and it
		/// shares the slot collection and index with that page. IsStartMul flips only after a start
		/// or stop actually happens, not on the early return.
		/// </summary>
		public void OnClickMulStartMenu()
		{
			if (!this.IsStartMul)
			{
				if (!this._BmsView.IsBusy && !this.PreStart())
				{
					return;
				}
				this._BmsView.DeviceDatas = this.DeviceDatas;
				this._BmsView.CurDeviceIndex = this.CurDeviceIndex;
				this.CanOnClickStartMenu = false;
				this.StartMul();
			}
			else
			{
				this.CanOnClickStartMenu = true;
				this.StopMul();
			}
			this.IsStartMul = !this.IsStartMul;
		}

		/// <summary>
		/// Over serial the labels are reset to "1".."15". For other link types they are blanked.
		/// Acquisition starts before the 2-second rotation timer.
		/// </summary>
		private void StartMul()
		{
			this.InitTimer();
			this.StartMenuImg = "Image/Stop_32x32.png";
			if (MainViewModel.Com_Type == CommType.SerialPortComm)
			{
				for (int i = 0; i < 15; i++)
				{
					this.DeviceDatas[i].Label = (i + 1).ToString();
				}
			}
			else
			{
				for (int j = 0; j < 15; j++)
				{
					this.DeviceDatas[j].Label = "";
				}
			}
			this._BmsView.开始采集2();
			this._Timer.Start();
		}

		private void StopMul()
		{
			this._BmsView.停止采集2();
			this.StartMenuImg = "Image/Play_32x32.png";
			this._Timer.Stop();
		}

		/// <summary>
		/// The timer is created once and reused by later starts. Its Tick runs on the dispatcher
		/// thread.
		/// </summary>
		private void InitTimer()
		{
			if (this._Timer == null)
			{
				this._Timer = new DispatcherTimer();
				this._Timer.Tick += this.切换设备;
				this._Timer.Interval = new TimeSpan(0, 0, 2);
			}
		}

		/// <summary>
		/// The search runs on a pool thread, and CheckDevice is called from there. For example,
		/// with 15 slots, current slot 14, slot 0 disabled and slot 1 enabled: next wraps 15 to 0,
		/// slot 0 fails, and slot 1 is selected.
		/// </summary>
		private void 切换设备(object sender, EventArgs e)
		{
			if (this.IsAutoIndex)
			{
				Task.Run(delegate
				{
					int next = this.CurDeviceIndex;
					int count = 0;
					do
					{
						next++;
						// The index wraps to 0 after the last slot. The search stops after one
						// pass, and with no slot enabled the device is not switched.
						if (next == this.DeviceDatas.Count)
						{
							next = 0;
						}
					}
					while (!this.DeviceDatas[next].IsEnabled && ++count < this.DeviceDatas.Count);
					if (this.DeviceDatas[next].IsEnabled)
					{
						this.CheckDevice(next.ToString());
					}
				});
			}
			else
			{
				// With auto-index off, the tick only blocks the dispatcher thread for 10 ms.
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// AddDeviceMsg is received through the subscription, but the handler does nothing.
		/// </summary>
		public void Handle(AddDeviceMsg message)
		{
		}

		public bool IsBusy
		{
			get
			{
				return this._isBusy;
			}
			set
			{
				if (this._isBusy != value)
				{
					this._isBusy = value;
					base.OnPropertyChanged("IsBusy");
				}
			}
		}

		public string CommName
		{
			get
			{
				return this._commName;
			}
			set
			{
				if (string.Equals(this._commName, value, StringComparison.Ordinal))
				{
					return;
				}
				this._commName = value;
				base.OnPropertyChanged("CommName");
			}
		}

		/// <summary>
		/// Three states: null with no link object, otherwise the link's IsConnected after the last
		/// connect or disconnect.
		/// </summary>
		public bool? CommState
		{
			get
			{
				return this._commState;
			}
			set
			{
				if (this.CommState != value)
				{
					this._commState = value;
					base.OnPropertyChanged("CommState");
				}
			}
		}

		/// <summary>
		/// SetBMSData refuses to write while this is 0. BMS_ID below is the bindable copy set
		/// alongside it.
		/// </summary>
		public static int BMSID { get; set; }

		public int BMS_ID
		{
			get
			{
				return this.bms_ID;
			}
			set
			{
				if (this.bms_ID != value)
				{
					this.bms_ID = value;
					base.OnPropertyChanged("BMS_ID");
				}
			}
		}

		/// <summary>
		/// WPF binds to static properties through an event with this name. CellCount raises it on
		/// every set, even with an unchanged value.
		/// </summary>
		public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;

		public static int CellCount
		{
			get
			{
				return MainViewModel._CellCount;
			}
			set
			{
				MainViewModel._CellCount = value;
				MainViewModel.StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs("CellCount"));
			}
		}

		public int Cell_Count
		{
			get
			{
				return this.cell_Count;
			}
			set
			{
				if (this.cell_Count != value)
				{
					this.cell_Count = value;
					base.OnPropertyChanged("Cell_Count");
				}
			}
		}

		/// <summary>
		/// Copied from the link dialog together with BMSID and CellCount.
		/// </summary>
		public static int DataItemCount { get; set; }

		/// <summary>
		/// Acts only in continuous mode. It stops when busy and the message asks to stop. Any other
		/// combination calls Start, including a repeat start while already busy.
		/// </summary>
		public void Handle(StopMsg msg)
		{
			if (this.IsAutoDc)
			{
				if (this.IsBusy && msg.Stop)
				{
					this.Stop();
				}
				else
				{
					this.Start();
				}
			}
		}

		/// <summary>
		/// Returns null for CAN or any non-serial link, and a dictionary only for serial. A frame
		/// is 240, 3, a length byte n, then n + 2 further bytes. For example, n = 4 needs 9 bytes
		/// from the frame start. Frames failing the CRC are dropped, but the scan still moves past
		/// them.
		/// </summary>
		public static Dictionary<int, string> PreAnalysisBMSData2(BaseData data)
		{
			Dictionary<int, string> dictionary = new Dictionary<int, string>();
			Type type = MainViewModel.Comm.GetType();
			Dictionary<int, string> result;
			if (type.Name.Equals("CanHelper"))
			{
				result = null;
			}
			else
			{
				if (type.Name.Equals("SerialPortHelper"))
				{
					int i = 0;
					while (i + 1 < data.Buff.Count)
					{
						// A frame is found by the byte pair 240, 3 whose whole length lies in the
						// buffer. Any other byte, a stray last byte or a cut-off frame moves the
						// scan forward by one, so junk between frames is skipped.
						if (data.Buff[i] == 240 && data.Buff[i + 1] == 3 && i + 2 < data.Buff.Count && i + 3 + data.Buff[i + 2] + 2 <= data.Buff.Count)
						{
							int bodyLength = data.Buff[i + 2] + 2;
							List<byte> frame = new List<byte>();
							frame.Add(data.Buff[i]);
							frame.Add(data.Buff[i + 1]);
							frame.Add(data.Buff[i + 2]);
							i += 3;
							for (int j = 0; j < bodyLength; j++)
							{
								frame.Add(data.Buff[i]);
								i++;
							}
							if (Crc16.Crc(frame.ToArray()))
							{
								// The first six characters are dropped, and the next four are
								// parsed as a hex short for the key. "0102…" gives 258, and
								// "FFFF…" gives -1. A repeated key makes Dictionary.Add throw.
								string payload = DataConvertUtils.byteToHexStr(frame.ToArray()).Substring(6);
								int key = short.Parse(payload.Substring(0, 4), NumberStyles.AllowHexSpecifier);
								dictionary.Add(key, payload);
							}
						}
						else
						{
							i++;
						}
					}
					result = dictionary;
				}
				else
				{
					result = null;
				}
			}
			return result;
		}

		/// <summary>
		/// Over CAN the whole buffer becomes hex. Over serial, a bad CRC gives "", and otherwise
		/// the hex without its first six characters. Over TCP the ASCII text without its first six
		/// characters; Substring throws if the reply is shorter. Any other link type gives "".
		/// </summary>
		public static string PreAnalysisBMSData(BaseData data)
		{
			Type type = MainViewModel.Comm.GetType();
			string result;
			if (type.Name.Equals("CanHelper"))
			{
				result = DataConvertUtils.byteToHexStr(data.Buff.ToArray());
			}
			else
			{
				if (type.Name.Equals("SerialPortHelper"))
				{
					if (!Crc16.Crc(data.Buff.ToArray()))
					{
					    result = "";
					}
					else
					{
						result = DataConvertUtils.byteToHexStr(data.Buff.ToArray()).Substring(6);
					}
				}
				else
				{
					if (type.Name.Equals("TCPHelper"))
					{
						result = Encoding.ASCII.GetString(data.Buff.ToArray()).Substring(6);
					}
					else
					{
					    result = "";
					}
				}
			}
			return result;
		}

		/// <summary>
		/// The value is narrowed to short, so 40000 is stored as -25536. The write runs on a
		/// background task whose result is not observed.
		/// </summary>
		public static void WriteBmsData(BMSDataItem bMSDataItem, int value)
		{
			bMSDataItem.Value2 = (short)value;
			Task.Run<bool>(() => MainViewModel.SetBMSData(bMSDataItem));
		}

		/// <summary>
		/// Fails with no link, BMS id 0 or no pending value. A positive offset adds the cell count,
		/// so address 100, 16 cells and offset 2 write to 118. The result is false when the reply
		/// carries an error.
		/// </summary>
		public static bool SetBMSData(BMSDataItem item)
		{
			bool result;
			if (MainViewModel.Comm == null || MainViewModel.BMSID == 0)
			{
				result = false;
			}
			else
			{
				if (item.Value2 == null)
				{
					result = false;
				}
				else
				{
					int addr = item.Addr;
					if (item.AddrOffset > 0)
					{
						addr = addr + MainViewModel.CellCount + item.AddrOffset;
					}
					BaseData data = new BaseData
					{
						lmAddr = (uint)MainViewModel.BMSID,
						Code = CommCode.WRITE,
						rAddr = addr,
						data = (int)item.Value2.Value,
						Type = DataType.Int16
					};
					if (MainViewModel.Comm.SendAndRead(data, AppConfig.WaitTime).IsErr)
					{
						result = false;
					}
					else
					{
						result = true;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Taken from the TCP link dialog and embedded in each heartbeat as "HEART:" + Auth + "$".
		/// </summary>
		public string Auth
		{
			get
			{
				return this._auth;
			}
			set
			{
				if (string.Equals(this._auth, value, StringComparison.Ordinal))
				{
					return;
				}
				this._auth = value;
				base.OnPropertyChanged("Auth");
			}
		}

		/// <summary>
		/// Created and started once, on the first TCP link, with a 120-second interval. It keeps
		/// ticking across later links until OnClose stops it.
		/// </summary>
		private void InitTcp()
		{
			if (this._heartTimer == null)
			{
				this._heartTimer = new DispatcherTimer();
				this._heartTimer.Tick += this.发送心跳包;
				this._heartTimer.Interval = new TimeSpan(0, 0, 120);
				this._heartTimer.Start();
			}
		}

		/// <summary>
		/// The tick hands the send to a pool thread so the dispatcher does not wait on the link.
		/// </summary>
		private void 发送心跳包(object sender, EventArgs e)
		{
			Task.Run(delegate()
			{
				this.发送心跳包();
			});
		}

		private void 发送心跳包()
		{
			// While the link is down or not TCP, a tick is skipped rather than queued.
			if (MainViewModel.Comm != null && MainViewModel.Comm.IsConnected && MainViewModel.Comm is TCPHelper)
			{
				BaseData baseData = new BaseData
				{
					Type = DataType.Int16,
					Code = CommCode.STRING,
					Data = string.Format("HEART:{0}$", this.Auth)
				};
				MainViewModel.Comm.SendData(baseData);
			}
		}

		public bool ShowTCP
		{
			get
			{
				return this._showTCP;
			}
			set
			{
				if (this._showTCP != value)
				{
					this._showTCP = value;
					base.OnPropertyChanged("ShowTCP");
				}
			}
		}

		public bool ShowLoading
		{
			get
			{
				return this._showLoading;
			}
			set
			{
				if (this._showLoading != value)
				{
					this._showLoading = value;
					base.OnPropertyChanged("ShowLoading");
				}
			}
		}

		/// <summary>
		/// Filled from the device's online_devices reply. Entries are unique and kept in reply
		/// order.
		/// </summary>
		public BindableCollection<string> SerialNumbers
		{
			get
			{
				return this._serialNumber;
			}
			set
			{
				if (!object.Equals(this.SerialNumbers, value))
				{
					this._serialNumber = value;
					base.OnPropertyChanged("SerialNumbers");
				}
			}
		}

		/// <summary>
		/// The lower-case setter raises notices for both names. Unlike CurSerialNumber, it does not
		/// pass the value to the link.
		/// </summary>
		public string curSerialNumber
		{
			get
			{
				return this._curserialNumber;
			}
			set
			{
				if (!string.Equals(this._curserialNumber, value, StringComparison.Ordinal))
				{
					this._curserialNumber = value;
					base.OnPropertyChanged("CurSerialNumber");
					base.OnPropertyChanged("curSerialNumber");
				}
			}
		}

		/// <summary>
		/// Besides storing the value, it copies it into the link's m_sn whenever a link exists.
		/// </summary>
		public string CurSerialNumber
		{
			get
			{
				return this.curSerialNumber;
			}
			set
			{
				if (!string.Equals(this.CurSerialNumber, value, StringComparison.Ordinal))
				{
					this.curSerialNumber = value;
					if (MainViewModel.Comm != null)
					{
						MainViewModel.Comm.m_sn = this.curSerialNumber;
					}
					base.OnPropertyChanged("CurSerialNumber");
				}
			}
		}

		public bool CanGetSN
		{
			get
			{
				return this._canGetSN;
			}
			set
			{
				if (this._canGetSN != value)
				{
					this._canGetSN = value;
					base.OnPropertyChanged("CanGetSN");
				}
			}
		}

		/// <summary>
		/// The button is disabled and the loading flag set before the query moves to a pool thread.
		/// RefreshSN restores both.
		/// </summary>
		public void GetSN()
		{
			this.CanGetSN = false;
			this.ShowLoading = true;
			Task.Run(delegate
			{
				this.RefreshSN();
			});
		}

		/// <summary>
		/// Sends "online_devices:$" and decodes the reply bytes as ASCII for the parser. Nothing is
		/// sent when the link is missing or down.
		/// </summary>
		public void RefreshSN()
		{
			if (MainViewModel.Comm != null && MainViewModel.Comm.IsConnected)
			{
				BaseData data = new BaseData
				{
					Type = DataType.Int16,
					Code = CommCode.STRING,
					Data = "online_devices:$"
				};
				BaseData baseData = MainViewModel.Comm.SendAndRead(data, AppConfig.WaitTime);
				this.接收到SN(Encoding.ASCII.GetString(baseData.Buff.ToArray()));
			}
			// The loading flag and button are reset whether or not the link is up.
			this.ShowLoading = false;
			this.CanGetSN = true;
		}

		/// <summary>
		/// An empty reply leaves the old list untouched. Otherwise every "sn:" is removed and the
		/// text is split on ';', skipping empty and repeated entries. "sn:A1;sn:B2;A1;" gives A1
		/// and B2.
		/// </summary>
		private void 接收到SN(string data)
		{
			if (data.Length > 0)
			{
				this.SerialNumbers.Clear();
				data = data.Replace("sn:", "");
				string[] entries = data.Split(new char[]
				{
					';'
				});
				foreach (string item in entries)
				{
					if (item.Length != 0)
					{
						if (!this.SerialNumbers.Contains(item))
						{
							this.SerialNumbers.Add(item);
						}
					}
				}
			}
		}

		public bool ShowHelp
		{
			get
			{
				return this._showHelp;
			}
			set
			{
				if (this._showHelp != value)
				{
					this._showHelp = value;
					base.OnPropertyChanged("ShowHelp");
				}
			}
		}

		/// <summary>
		/// The relative path resolves against the current working directory and is opened by the
		/// shell.
		/// </summary>
		public void OnClickHelpMenu()
		{
			Process.Start(".\\help.pdf");
		}

		public void ShowGinkgoWeb()
		{
			Process.Start("http://www.bms-vendor.example");
		}

		/// <summary>
		/// Closes the notification window, disconnects a live link and stops the heartbeat timer.
		/// </summary>
		protected override void OnClose()
		{
			base.OnClose();
			this.notifiaction.Close();
			if (MainViewModel.Comm != null && MainViewModel.Comm.IsConnected)
			{
				MainViewModel.Comm.Disconnection();
			}
			if (this._heartTimer != null)
			{
				this._heartTimer.Stop();
				this._heartTimer = null;
			}
		}

		/// <summary>
		/// Starts true, so the first language switch flips it to false and loads English.
		/// </summary>
		public static bool LangIsDef { get; set; } = true;

		private readonly IContainer _container;

		private readonly IWindowManager _windowManager;

		private PackeViewModel _Packeview;

		private BmsViewModel _Bmsview;

		private CellsViewModel _Cellsview;

		private TestViewModel _Testview;

		private ZhongYingViewModel _ZhongYingview;

		private JwViewModel _Jwviewmodel;

		private PrintViewModel _Pringview;

		private CellsCharViewModel _CellsCharviewmodel;

		private LevelAlarmViewModel _Levelalarm;

		private IEventAggregator eventAggregator;

		private Notifiaction notifiaction;

		private string _version;

		/// <summary>
		/// Set together with Comm in CreateCommObject. CheckDevice and StartMul branch on it.
		/// </summary>
		public static CommType Com_Type;

		private bool _isAutoDc = true;

		private bool _needSaveData = true;

		private string _startMenuImg = "Image/Play_32x32.png";

		private string _startMenuText = "";

		private bool _canOnClickStartMenu = true;

		private BindableCollection<DeviceData> _deviceDatas = new BindableCollection<DeviceData>();

		/// <summary>
		/// -1 means no device slot is selected yet.
		/// </summary>
		private int _curDeviceIndex = -1;

		private bool _isAutoIndex;

		private bool _isStartMul;

		private bool _canOnClickMulStartMenu = true;

		private DispatcherTimer _Timer;

		private bool _isBusy;

		private string _commName;

		private bool? _commState;

		private int bms_ID;

		private static int _CellCount;

		private int cell_Count;

		private string _auth;

		private DispatcherTimer _heartTimer;

		private bool _showTCP;

		private bool _showLoading;

		private BindableCollection<string> _serialNumber = new BindableCollection<string>();

		private string _curserialNumber;

		private bool _canGetSN = true;

		private bool _showHelp;
	}
}
