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
	// Token: 0x02000005 RID: 5
	public class MainViewModel : Screen, IHandle<StopMsg>, IHandle, IHandle<AddDeviceMsg>
	{
		// Token: 0x17000029 RID: 41
		// (get) Token: 0x0600004C RID: 76 RVA: 0x00004003 File Offset: 0x00002203
		// (set) Token: 0x0600004D RID: 77 RVA: 0x0000400B File Offset: 0x0000220B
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

		// Token: 0x1700002A RID: 42
		// (get) Token: 0x0600004E RID: 78 RVA: 0x0000402E File Offset: 0x0000222E
		// (set) Token: 0x0600004F RID: 79 RVA: 0x00004036 File Offset: 0x00002236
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

		// Token: 0x1700002B RID: 43
		// (get) Token: 0x06000050 RID: 80 RVA: 0x00004059 File Offset: 0x00002259
		// (set) Token: 0x06000051 RID: 81 RVA: 0x00004061 File Offset: 0x00002261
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

		// Token: 0x1700002C RID: 44
		// (get) Token: 0x06000052 RID: 82 RVA: 0x00004084 File Offset: 0x00002284
		// (set) Token: 0x06000053 RID: 83 RVA: 0x0000408C File Offset: 0x0000228C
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

		// Token: 0x1700002D RID: 45
		// (get) Token: 0x06000054 RID: 84 RVA: 0x000040AF File Offset: 0x000022AF
		// (set) Token: 0x06000055 RID: 85 RVA: 0x000040B7 File Offset: 0x000022B7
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

		// Token: 0x1700002E RID: 46
		// (get) Token: 0x06000056 RID: 86 RVA: 0x000040DA File Offset: 0x000022DA
		// (set) Token: 0x06000057 RID: 87 RVA: 0x000040E2 File Offset: 0x000022E2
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

		// Token: 0x1700002F RID: 47
		// (get) Token: 0x06000058 RID: 88 RVA: 0x00004105 File Offset: 0x00002305
		// (set) Token: 0x06000059 RID: 89 RVA: 0x0000410D File Offset: 0x0000230D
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

		// Token: 0x17000030 RID: 48
		// (get) Token: 0x0600005A RID: 90 RVA: 0x00004130 File Offset: 0x00002330
		// (set) Token: 0x0600005B RID: 91 RVA: 0x00004138 File Offset: 0x00002338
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

		// Token: 0x17000031 RID: 49
		// (get) Token: 0x0600005C RID: 92 RVA: 0x0000415B File Offset: 0x0000235B
		// (set) Token: 0x0600005D RID: 93 RVA: 0x00004163 File Offset: 0x00002363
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

		// Token: 0x17000040 RID: 64
		// (get) Token: 0x0600006C RID: 108 RVA: 0x000041E1 File Offset: 0x000023E1
		// (set) Token: 0x0600006D RID: 109 RVA: 0x000041E9 File Offset: 0x000023E9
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

		// Token: 0x06000070 RID: 112 RVA: 0x00004214 File Offset: 0x00002414
		public MainViewModel(IContainer container, IWindowManager windowManager, PackeViewModel packeView, BmsViewModel bmsView, CellsViewModel cellsView, TestViewModel testView, ZhongYingViewModel zhongYingView, JwViewModel jwViewModel, PrintViewModel printView, LevelAlarmViewModel lAlarmView, IEventAggregator eventAggregator)
		{
			this._container = container;
			this._windowManager = windowManager;
			this._PackeView = packeView;
			// These three views need InitView before use. The others are used as they are
			// injected.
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
			// Subscribes for the StopMsg and AddDeviceMsg handlers below.
			eventAggregator.Subscribe(this);
			this.notifiaction = new Notifiaction
			{
				Owner = (base.View as Window)
			};
			// Shows the assembly version with a "V" prefix.
			this.Version = "V" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
			// The slots are filled once, at construction.
			this.InitDeviceData();
		}

		// Token: 0x1700004C RID: 76
		// (get) Token: 0x06000082 RID: 130 RVA: 0x0000444F File Offset: 0x0000264F
		// (set) Token: 0x06000083 RID: 131 RVA: 0x00004457 File Offset: 0x00002657
		public static IComm Comm { get; set; }

		// Token: 0x06000084 RID: 132 RVA: 0x00004460 File Offset: 0x00002660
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

		// Token: 0x06000085 RID: 133 RVA: 0x000044A0 File Offset: 0x000026A0
		public void CreateCommObject(CommViewModel wnd)
		{
			// The old link is closed before it is replaced, so only one transport is ever held
			// open.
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
					// TCP turns off automatic collection, so the start button does a one-shot
					// read.
					this.IsAutoDc = false;
					this.ShowTCP = true;
					this.Auth = wnd.Auth;
					MainViewModel.Com_Type = CommType.TcpComm;
				}
			}
			// The static and bound copies are set together. Static helpers such as SetBMSData read
			// the static values.
			MainViewModel.BMSID = wnd.BMSID;
			this.BMS_ID = wnd.BMSID;
			MainViewModel.CellCount = wnd.CellCount;
			this.Cell_Count = wnd.CellCount;
			MainViewModel.DataItemCount = wnd.DataItemCount;
			// Connect only after the settings above are stored, because a successful connect at
			// once reads the version and SN.
			this.Connection();
			if (this.ShowTCP)
			{
				// The heartbeat and online device list apply only to TCP.
				this.InitTcp();
				this.GetSN();
			}
		}

		// Token: 0x06000086 RID: 134 RVA: 0x00004608 File Offset: 0x00002808
		public void Connection()
		{
			if (MainViewModel.Comm?.Connection() == false)
			{
				// Comm.Err holds the reason when Connection returns false.
				ZMessageBox.Show(MainViewModel.Comm.Err);
			}
			// CommState stays null if there is no link at all.
			this.CommState = MainViewModel.Comm?.IsConnected;
			if (this.CommState == true)
			{
				this._TestView.OnGetVersionAndSN();
			}
		}

		// Token: 0x06000087 RID: 135 RVA: 0x00004698 File Offset: 0x00002898
		public void Disconnection()
		{
			if (MainViewModel.Comm != null)
			{
				MainViewModel.Comm.Disconnection();
				this.CommState = MainViewModel.Comm.IsConnected;
			}
		}

		// Token: 0x06000088 RID: 136 RVA: 0x000046F4 File Offset: 0x000028F4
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
			// The child views switch their own text before the shared dictionary is swapped.
			this._BmsView.SetLanguage();
			this._LevelAlarm.SetLanguage();
			this._PackeView.SetLanguage();
			int index = 0;
			for (int i = 0; i < Application.Current.Resources.MergedDictionaries.Count; i++)
			{
				// Only a dictionary whose Source contains "Lang" past position 0 is matched. If
				// none matches, index stays 0.
				if (Application.Current.Resources.MergedDictionaries[i].Source != null && Application.Current.Resources.MergedDictionaries[i].Source.OriginalString.IndexOf("Lang") > 0)
				{
					index = i;
					break;
				}
			}
			// Remove first, then add, so only one language dictionary stays merged.
			Application.Current.Resources.MergedDictionaries.RemoveAt(index);
			Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
		}

		// Token: 0x1700004D RID: 77
		// (get) Token: 0x0600008A RID: 138 RVA: 0x000048A2 File Offset: 0x00002AA2
		// (set) Token: 0x0600008B RID: 139 RVA: 0x000048AA File Offset: 0x00002AAA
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

		// Token: 0x1700004E RID: 78
		// (get) Token: 0x0600008C RID: 140 RVA: 0x000048D8 File Offset: 0x00002AD8
		// (set) Token: 0x0600008D RID: 141 RVA: 0x000048E0 File Offset: 0x00002AE0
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

		// Token: 0x1700004F RID: 79
		// (get) Token: 0x0600008E RID: 142 RVA: 0x0000490E File Offset: 0x00002B0E
		// (set) Token: 0x0600008F RID: 143 RVA: 0x00004916 File Offset: 0x00002B16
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

		// Token: 0x17000050 RID: 80
		// (get) Token: 0x06000090 RID: 144 RVA: 0x00004939 File Offset: 0x00002B39
		// (set) Token: 0x06000091 RID: 145 RVA: 0x00004941 File Offset: 0x00002B41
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

		// Token: 0x17000051 RID: 81
		// (get) Token: 0x06000092 RID: 146 RVA: 0x00004964 File Offset: 0x00002B64
		// (set) Token: 0x06000093 RID: 147 RVA: 0x0000496C File Offset: 0x00002B6C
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

		// Token: 0x06000094 RID: 148 RVA: 0x0000499C File Offset: 0x00002B9C
		public void OnClickStartMenu()
		{
			// While collection is busy, PreStart is not checked, so stopping never needs a
			// connection. When idle, a failed connect ends the click here.
			if (this._BmsView.IsBusy || this.PreStart())
			{
				// The version and serial number are read again on every start click.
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
					// Manual one-shot collection runs off the UI thread, with the loading flag
					// shown around it.
					Task.Run(delegate
					{
						this.ShowLoading = true;
						this._BmsView.手动采集();
						this.ShowLoading = false;
					});
				}
			}
		}

		// Token: 0x06000095 RID: 149 RVA: 0x00004A50 File Offset: 0x00002C50
		private bool PreStart()
		{
			// The comm dialog is offered only when there is no link or the link is down. The
			// result then depends on CommState.
			if (MainViewModel.Comm == null || !MainViewModel.Comm.IsConnected)
			{
				this.OpenCommView();
			}
			return this.CommState == true;
		}

		// Token: 0x06000096 RID: 150 RVA: 0x00004A9E File Offset: 0x00002C9E
		private void Start()
		{
			this.IsBusy = true;
			// The multi-device button is locked while single-device collection runs. Stop unlocks
			// it.
			this.CanOnClickMulStartMenu = false;
			this.StartMenuImg = "Image/Stop_32x32.png";
			this._CellsView.InitState();
			this._BmsView.开始采集();
		}

		// Token: 0x06000097 RID: 151 RVA: 0x00004ADB File Offset: 0x00002CDB
		private void Stop()
		{
			this.IsBusy = false;
			this.CanOnClickMulStartMenu = true;
			this.StartMenuImg = "Image/Play_32x32.png";
			this._BmsView.停止采集();
		}

		// Token: 0x06000099 RID: 153 RVA: 0x00004B18 File Offset: 0x00002D18
		public void OpenParamWnd()
		{
			ParamViewModel viewModel = this._container.Get<ParamViewModel>(null);
			this._windowManager.ShowDialog(viewModel);
		}

		// Token: 0x0600009A RID: 154 RVA: 0x00004B50 File Offset: 0x00002D50
		public void OpenHistoryView()
		{
			HistoryViewModel viewModel = this._container.Get<HistoryViewModel>(null);
			viewModel.RefreshDbFiles();
			this._windowManager.ShowDialog(viewModel);
		}

		// Token: 0x0600009B RID: 155 RVA: 0x00004B84 File Offset: 0x00002D84
		public void OpenAlarmView()
		{
			// Running collection is stopped first, so the dialog has the link to itself.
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

		// Token: 0x0600009C RID: 156 RVA: 0x00004C1C File Offset: 0x00002E1C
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
			// The user must confirm with OK. Cancel leaves collection running and opens nothing.
			bool result;
			if (this._windowManager.ShowMessageBox(msg, "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.None, MessageBoxResult.None, MessageBoxResult.None, null, null, null) == MessageBoxResult.OK)
			{
				if (this.IsBusy)
				{
					// Collection is stopped before an upgrade so polling does not mix with the
					// download traffic.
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

		// Token: 0x0600009D RID: 157 RVA: 0x00004CB4 File Offset: 0x00002EB4
		public void OnUART_Download()
		{
			try
			{
				// UART download is offered only when the current link is serial. Otherwise the
				// click does nothing after the confirm, and no boot command is sent.
				if (this.CnaBurn() && MainViewModel.Comm is SerialPortHelper)
				{
					// This pause follows the confirm dialog and comes before the boot command is
					// sent.
					Thread.Sleep(500);
					BaseData data = new BaseData
					{
						Code = CommCode.STRING,
						Data = "BootLoad"
					};
					MainViewModel.Comm.SendData(data);
					// A short gap lets the boot command leave the port before it is closed.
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

		// Token: 0x0600009E RID: 158 RVA: 0x00004D40 File Offset: 0x00002F40
		public void OnCAN_Download()
		{
			if (this.CnaBurn())
			{
				// CAN download is offered only when the current link is CAN. Otherwise the click
				// does nothing after the confirm.
				if (MainViewModel.Comm.GetType().Name.Equals("CanHelper"))
				{
					CanDonwLoadViewModel viewModel = this._container.Get<CanDonwLoadViewModel>(null);
					viewModel.SetComm((CanHelper)MainViewModel.Comm);
					this._windowManager.ShowDialog(viewModel);
				}
			}
		}

		// Token: 0x0600009F RID: 159 RVA: 0x00004DB8 File Offset: 0x00002FB8
		public void OnTCP_Download()
		{
			if (this.CnaBurn())
			{
				// TCP download is offered only when the current link is TCP.
				if (MainViewModel.Comm.GetType().Name.Equals("TCPHelper"))
				{
					TCPViewModel viewModel = this._container.Get<TCPViewModel>(null);
					viewModel.SetComm(MainViewModel.Comm);
					this._windowManager.ShowDialog(viewModel);
				}
			}
		}

		// Token: 0x060000A0 RID: 160 RVA: 0x00004E20 File Offset: 0x00003020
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

		// Token: 0x17000052 RID: 82
		// (get) Token: 0x060000A2 RID: 162 RVA: 0x00004E6A File Offset: 0x0000306A
		// (set) Token: 0x060000A3 RID: 163 RVA: 0x00004E72 File Offset: 0x00003072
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

		// Token: 0x17000053 RID: 83
		// (get) Token: 0x060000A4 RID: 164 RVA: 0x00004E9C File Offset: 0x0000309C
		// (set) Token: 0x060000A5 RID: 165 RVA: 0x00004EA4 File Offset: 0x000030A4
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

		// Token: 0x17000054 RID: 84
		// (get) Token: 0x060000A6 RID: 166 RVA: 0x00004ECA File Offset: 0x000030CA
		// (set) Token: 0x060000A7 RID: 167 RVA: 0x00004ED2 File Offset: 0x000030D2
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

		// Token: 0x17000055 RID: 85
		// (get) Token: 0x060000A8 RID: 168 RVA: 0x00004EFD File Offset: 0x000030FD
		// (set) Token: 0x060000A9 RID: 169 RVA: 0x00004F05 File Offset: 0x00003105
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

		// Token: 0x060000AA RID: 170 RVA: 0x00004F30 File Offset: 0x00003130
		public void InitDeviceData()
		{
			// There are always 15 device slots, labelled 1 to 15. All start disabled and
			// unchecked.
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

		// Token: 0x060000AB RID: 171 RVA: 0x00004F90 File Offset: 0x00003190
		public void CheckDevice(string index)
		{
			// The index is zero-based into DeviceDatas. It must parse as an int and lie within 0
			// to 14.
			this.CurDeviceIndex = int.Parse(index);
			for (int i = 0; i < this.DeviceDatas.Count; i++)
			{
				this.DeviceDatas[i].IsChecked = false;
			}
			// Exactly one slot is left checked.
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

		// Token: 0x17000056 RID: 86
		// (get) Token: 0x060000AC RID: 172 RVA: 0x0000506D File Offset: 0x0000326D
		// (set) Token: 0x060000AD RID: 173 RVA: 0x00005075 File Offset: 0x00003275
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

		// Token: 0x060000AE RID: 174 RVA: 0x00005098 File Offset: 0x00003298
		public void OnClickMulStartMenu()
		{
			if (!this.IsStartMul)
			{
				// While the board view is busy, PreStart is skipped, so no connection dialog pops
				// up during a run.
				if (!this._BmsView.IsBusy && !this.PreStart())
				{
					return;
				}
				this._BmsView.DeviceDatas = this.DeviceDatas;
				this._BmsView.CurDeviceIndex = this.CurDeviceIndex;
				// The single-run button stays disabled while multi-device polling runs.
				this.CanOnClickStartMenu = false;
				this.StartMul();
			}
			else
			{
				this.CanOnClickStartMenu = true;
				this.StopMul();
			}
			// The flag flips only after start or stop has run. An early return from a failed
			// connect leaves it unchanged.
			this.IsStartMul = !this.IsStartMul;
		}

		// Token: 0x060000AF RID: 175 RVA: 0x00005130 File Offset: 0x00003330
		private void StartMul()
		{
			this.InitTimer();
			this.StartMenuImg = "Image/Stop_32x32.png";
			if (MainViewModel.Com_Type == CommType.SerialPortComm)
			{
				// Serial devices are addressed by number, so the labels go back to 1 to 15. On
				// other links the labels are cleared, since CheckDevice on CAN passes the label
				// on.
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
			// Collection starts before the timer, so the first switch happens with polling already
			// running.
			this._BmsView.开始采集2();
			this._Timer.Start();
		}

		// Token: 0x060000B0 RID: 176 RVA: 0x000051CD File Offset: 0x000033CD
		private void StopMul()
		{
			this._BmsView.停止采集2();
			this.StartMenuImg = "Image/Play_32x32.png";
			this._Timer.Stop();
		}

		// Token: 0x060000B1 RID: 177 RVA: 0x000051FA File Offset: 0x000033FA
		private void InitTimer()
		{
			// The timer is built once and then reused by every later multi-device start.
			if (this._Timer == null)
			{
				this._Timer = new DispatcherTimer();
				this._Timer.Tick += this.切换设备;
				// Every 2 seconds, the next device is picked when auto indexing is on.
				this._Timer.Interval = new TimeSpan(0, 0, 2);
			}
		}

		// Token: 0x060000B2 RID: 178 RVA: 0x00005239 File Offset: 0x00003439
		private void 切换设备(object sender, EventArgs e)
		{
			if (this.IsAutoIndex)
			{
				// The search and switch run off the timer's UI thread.
				Task.Run(delegate
				{
					// The search starts after the current device, so the same device is picked
					// again only when it is the only one enabled.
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
				Thread.Sleep(10);
			}
		}

		// Token: 0x060000B3 RID: 179 RVA: 0x00005264 File Offset: 0x00003464
		public void Handle(AddDeviceMsg message)
		{
		}

		// Token: 0x17000057 RID: 87
		// (get) Token: 0x060000B5 RID: 181 RVA: 0x00005362 File Offset: 0x00003562
		// (set) Token: 0x060000B6 RID: 182 RVA: 0x0000536A File Offset: 0x0000356A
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

		// Token: 0x17000058 RID: 88
		// (get) Token: 0x060000B7 RID: 183 RVA: 0x00005398 File Offset: 0x00003598
		// (set) Token: 0x060000B8 RID: 184 RVA: 0x000053A0 File Offset: 0x000035A0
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

		// Token: 0x17000059 RID: 89
		// (get) Token: 0x060000B9 RID: 185 RVA: 0x000053C3 File Offset: 0x000035C3
		// (set) Token: 0x060000BA RID: 186 RVA: 0x000053CB File Offset: 0x000035CB
		public bool? CommState
		{
			get
			{
				return this._commState;
			}
			set
			{
				// This is a nullable comparison, so null to false counts as a change and is
				// raised.
				if (this.CommState != value)
				{
					this._commState = value;
					base.OnPropertyChanged("CommState");
				}
			}
		}

		// Token: 0x1700005A RID: 90
		// (get) Token: 0x060000BB RID: 187 RVA: 0x000053F5 File Offset: 0x000035F5
		// (set) Token: 0x060000BC RID: 188 RVA: 0x000053FD File Offset: 0x000035FD
		public static int BMSID { get; set; }

		// Token: 0x1700005B RID: 91
		// (get) Token: 0x060000BD RID: 189 RVA: 0x00005406 File Offset: 0x00003606
		// (set) Token: 0x060000BE RID: 190 RVA: 0x0000540E File Offset: 0x0000360E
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

		// Token: 0x140000BC RID: 188
		// (add) Token: 0x060000BF RID: 191 RVA: 0x0000543C File Offset: 0x0000363C
		// (remove) Token: 0x060000C0 RID: 192 RVA: 0x00005474 File Offset: 0x00003674
		public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;

		// Token: 0x1700005C RID: 92
		// (get) Token: 0x060000C1 RID: 193 RVA: 0x000054A9 File Offset: 0x000036A9
		// (set) Token: 0x060000C2 RID: 194 RVA: 0x000054B0 File Offset: 0x000036B0
		public static int CellCount
		{
			get
			{
				return MainViewModel._CellCount;
			}
			set
			{
				MainViewModel._CellCount = value;
				// A static event is used because the property is static. Bindings listen for
				// "CellCount" by name.
				MainViewModel.StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs("CellCount"));
			}
		}

		// Token: 0x1700005D RID: 93
		// (get) Token: 0x060000C3 RID: 195 RVA: 0x000054C9 File Offset: 0x000036C9
		// (set) Token: 0x060000C4 RID: 196 RVA: 0x000054D1 File Offset: 0x000036D1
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

		// Token: 0x1700005E RID: 94
		// (get) Token: 0x060000C5 RID: Token: 0x00000014 RID: 20 RVA: 0x000050F3 File Offset: 0x000032F3
		// (set) Token: 0x060000C6 RID: Token: 0x00000015 RID: 21 RVA: 0x000050FB File Offset: 0x000032FB
		public static int DataItemCount { get; set; }

		// Token: 0x060000C9 RID: 201 RVA: 0x000054FF File Offset: 0x000036FF
		public void Handle(StopMsg msg)
		{
			if (this.IsAutoDc)
			{
				// On a stop message, collection stops only if it is busy and the message asks to
				// stop. Any other message, including a stop while idle, starts collection.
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

		// Token: 0x060000CA RID: 202 RVA: 0x0000553C File Offset: 0x0000373C
		public static Dictionary<int, string> PreAnalysisBMSData2(BaseData data)
		{
			Dictionary<int, string> dictionary = new Dictionary<int, string>();
			// The transport is chosen by its runtime type name. Comm must already be set before
			// this is called.
			Type type = MainViewModel.Comm.GetType();
			// CAN frames are not parsed into a dictionary. Only the serial path returns one, and
			// every other transport gets null.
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
							// The length byte counts only the data bytes, so 2 is added for the
							// trailing CRC. For example, a length byte of 4 copies 6 more bytes
							// after the 3 header bytes, giving a 9-byte frame.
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
							// Frames that fail the CRC check are dropped silently. The scan still
							// continues after them.
							if (Crc16.Crc(frame.ToArray()))
							{
								// Substring(6) drops the 3 header bytes, which are 6 hex
								// characters. The first 4 hex characters left are read as a signed
								// 16-bit key, so a key of "FFFE" becomes -2.
								string payload = DataConvertUtils.byteToHexStr(frame.ToArray()).Substring(6);
								int key = short.Parse(payload.Substring(0, 4), NumberStyles.AllowHexSpecifier);
								// Dictionary.Add throws if two good frames in one buffer carry the
								// same key.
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

		// Token: 0x060000CB RID: 203 RVA: 0x00005730 File Offset: 0x00003930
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
					// On the serial link the whole buffer must pass the CRC. Otherwise the caller
					// gets an empty string rather than partial data.
					if (!Crc16.Crc(data.Buff.ToArray()))
					{
					    result = "";
					}
					else
					{
						// Drops the first 3 bytes, the 6 hex characters of the header, so only the
						// payload text is returned.
						result = DataConvertUtils.byteToHexStr(data.Buff.ToArray()).Substring(6);
					}
				}
				else
				{
					if (type.Name.Equals("TCPHelper"))
					{
						// TCP replies are ASCII text. The first 6 characters are a header and are
						// cut off.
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

		// Token: 0x060000CC RID: 204 RVA: 0x00005815 File Offset: 0x00003A15
		public static void WriteBmsData(BMSDataItem bMSDataItem, int value)
		{
			// The value is cut to a signed 16-bit number before it is stored. For example, 40000
			// becomes -25536, and that is also what gets written.
			bMSDataItem.Value2 = (short)value;
			// The write runs on a worker thread, and its true or false result is not awaited here.
			Task.Run<bool>(() => MainViewModel.SetBMSData(bMSDataItem));
		}

		// Token: 0x060000CD RID: 205 RVA: 0x00005840 File Offset: 0x00003A40
		public static bool SetBMSData(BMSDataItem item)
		{
			// A BMSID of 0 counts as no board selected, so nothing is sent.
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
						// Registers with an offset sit after the per-cell block. For example, Addr
						// 100 with 16 cells and AddrOffset 2 writes register 118.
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
					// Success means only that the reply was not flagged as an error. The value
					// read back is not compared.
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

		// Token: 0x1700005F RID: 95
		// (get) Token: 0x060000D2 RID: 210 RVA: 0x0000593F File Offset: 0x00003B3F
		// (set) Token: 0x060000D3 RID: 211 RVA: 0x00005947 File Offset: 0x00003B47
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

		// Token: 0x060000D4 RID: 212 RVA: 0x0000596C File Offset: 0x00003B6C
		private void InitTcp()
		{
			if (this._heartTimer == null)
			{
				this._heartTimer = new DispatcherTimer();
				this._heartTimer.Tick += this.发送心跳包;
				// The heartbeat fires every 120 seconds. The timer is made once for the window's
				// lifetime and is stopped only in OnClose.
				this._heartTimer.Interval = new TimeSpan(0, 0, 120);
				this._heartTimer.Start();
			}
		}

		// Token: 0x060000D5 RID: 213 RVA: 0x000059CA File Offset: 0x00003BCA
		private void 发送心跳包(object sender, EventArgs e)
		{
			// Tick runs on the UI thread, so the send is moved to a worker thread.
			Task.Run(delegate()
			{
				this.发送心跳包();
			});
		}

		// Token: 0x060000D6 RID: 214 RVA: 0x00005A04 File Offset: 0x00003C04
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

		// Token: 0x17000060 RID: 96
		// (get) Token: 0x060000D7 RID: 215 RVA: 0x00005A73 File Offset: 0x00003C73
		// (set) Token: 0x060000D8 RID: 216 RVA: 0x00005A7B File Offset: 0x00003C7B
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

		// Token: 0x17000061 RID: 97
		// (get) Token: 0x060000D9 RID: 217 RVA: 0x00005AA9 File Offset: 0x00003CA9
		// (set) Token: 0x060000DA RID: 218 RVA: 0x00005AB1 File Offset: 0x00003CB1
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

		// Token: 0x17000062 RID: 98
		// (get) Token: 0x060000DB RID: 219 RVA: 0x00005ADF File Offset: 0x00003CDF
		// (set) Token: 0x060000DC RID: 220 RVA: 0x00005AE7 File Offset: 0x00003CE7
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

		// Token: 0x17000063 RID: 99
		// (get) Token: 0x060000DD RID: 221 RVA: 0x00005B11 File Offset: 0x00003D11
		// (set) Token: 0x060000DE RID: 222 RVA: 0x00005B19 File Offset: 0x00003D19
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
					// Both spellings are raised because CurSerialNumber reads through this
					// property.
					base.OnPropertyChanged("curSerialNumber");
				}
			}
		}

		// Token: 0x17000064 RID: 100
		// (get) Token: 0x060000DF RID: 223 RVA: 0x00005B4D File Offset: 0x00003D4D
		// (set) Token: 0x060000E0 RID: 224 RVA: 0x00005B5A File Offset: 0x00003D5A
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
						// The chosen serial number is pushed to the link, which uses it as m_sn.
						MainViewModel.Comm.m_sn = this.curSerialNumber;
					}
					base.OnPropertyChanged("CurSerialNumber");
				}
			}
		}

		// Token: 0x17000065 RID: 101
		// (get) Token: 0x060000E1 RID: 225 RVA: 0x00005B9E File Offset: 0x00003D9E
		// (set) Token: 0x060000E2 RID: 226 RVA: 0x00005BA6 File Offset: 0x00003DA6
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

		// Token: 0x060000E3 RID: 227 RVA: 0x00005BD4 File Offset: 0x00003DD4
		public void GetSN()
		{
			this.CanGetSN = false;
			this.ShowLoading = true;
			Task.Run(delegate
			{
				this.RefreshSN();
			});
		}

		// Token: 0x060000E4 RID: 228 RVA: 0x00005C10 File Offset: 0x00003E10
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
				// The reply is read as ASCII text.
				BaseData baseData = MainViewModel.Comm.SendAndRead(data, AppConfig.WaitTime);
				this.接收到SN(Encoding.ASCII.GetString(baseData.Buff.ToArray()));
			}
			// The loading flag and button are reset whether or not the link is up.
			this.ShowLoading = false;
			this.CanGetSN = true;
		}

		// Token: 0x060000E5 RID: 229 RVA: 0x00005CA8 File Offset: 0x00003EA8
		private void 接收到SN(string data)
		{
			// An empty reply keeps the old list.
			if (data.Length > 0)
			{
				this.SerialNumbers.Clear();
				// The "sn:" prefixes are stripped, then the entries are split on ';'. Empty and
				// repeated entries are skipped.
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

		// Token: 0x17000066 RID: 102
		// (get) Token: 0x060000E7 RID: 231 RVA: 0x00005D27 File Offset: 0x00003F27
		// (set) Token: 0x060000E8 RID: 232 RVA: 0x00005D2F File Offset: 0x00003F2F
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

		// Token: 0x060000E9 RID: 233 RVA: 0x00005D5D File Offset: 0x00003F5D
		public void OnClickHelpMenu()
		{
			Process.Start(".\\help.pdf");
		}

		// Token: 0x060000EA RID: 234 RVA: 0x00005D6C File Offset: 0x00003F6C
		public void ShowGinkgoWeb()
		{
			Process.Start("http://www.bms-vendor.example");
		}

		// Token: 0x060000EB RID: 235 RVA: 0x00005D7C File Offset: 0x00003F7C
		protected override void OnClose()
		{
			base.OnClose();
			this.notifiaction.Close();
			// The notification is closed first, and then the link is closed only if it is still
			// connected.
			if (MainViewModel.Comm != null && MainViewModel.Comm.IsConnected)
			{
				MainViewModel.Comm.Disconnection();
			}
			if (this._heartTimer != null)
			{
				// The heartbeat timer is stopped and cleared so no tick fires after close.
				this._heartTimer.Stop();
				this._heartTimer = null;
			}
		}

		/// <summary>
		/// The default is true, which means Chinese.
		/// </summary>
		public static bool LangIsDef { get; set; } = true;

		// Token: 0x0400002A RID: 42
		private readonly IContainer _container;

		// Token: 0x0400002B RID: 43
		private readonly IWindowManager _windowManager;

		// Token: 0x0400002C RID: 44
		private PackeViewModel _Packeview;

		// Token: 0x0400002D RID: 45
		private BmsViewModel _Bmsview;

		// Token: 0x0400002E RID: 46
		private CellsViewModel _Cellsview;

		// Token: 0x0400002F RID: 47
		private TestViewModel _Testview;

		// Token: 0x04000030 RID: 48
		private ZhongYingViewModel _ZhongYingview;

		// Token: 0x04000031 RID: 49
		private JwViewModel _Jwviewmodel;

		// Token: 0x04000032 RID: 50
		private PrintViewModel _Pringview;

		// Token: 0x04000033 RID: 51
		private CellsCharViewModel _CellsCharviewmodel;

		// Token: 0x04000034 RID: 52
		private LevelAlarmViewModel _Levelalarm;

		// Token: 0x04000038 RID: 56
		private IEventAggregator eventAggregator;

		// Token: 0x04000039 RID: 57
		private Notifiaction notifiaction;

		// Token: 0x0400003A RID: 58
		private string _version;

		// Token: 0x0400003D RID: 61
		public static CommType Com_Type;

		// Token: 0x0400003E RID: 62
		private bool _isAutoDc = true;

		// Token: 0x0400003F RID: 63
		private bool _needSaveData = true;

		// Token: 0x04000040 RID: 64
		private string _startMenuImg = "Image/Play_32x32.png";

		// Token: 0x04000041 RID: 65
		private string _startMenuText = "";

		// Token: 0x04000042 RID: 66
		private bool _canOnClickStartMenu = true;

		// Token: 0x04000043 RID: 67
		private BindableCollection<DeviceData> _deviceDatas = new BindableCollection<DeviceData>();

		// Token: 0x04000044 RID: 68
		private int _curDeviceIndex = -1;

		// Token: 0x04000047 RID: 71
		private bool _isAutoIndex;

		// Token: 0x04000048 RID: 72
		private bool _isStartMul;

		private bool _canOnClickMulStartMenu = true;

		// Token: 0x0400004A RID: 74
		private DispatcherTimer _Timer;

		// Token: 0x0400004E RID: 78
		private bool _isBusy;

		// Token: 0x0400004F RID: 79
		private string _commName;

		// Token: 0x04000050 RID: 80
		private bool? _commState;

		// Token: 0x04000051 RID: 81
		private int bms_ID;

		// Token: 0x04000054 RID: 84
		private static int _CellCount;

		// Token: 0x04000055 RID: 85
		private int cell_Count;

		// Token: 0x04000057 RID: 87
		private string _auth;

		// Token: 0x04000058 RID: 88
		private DispatcherTimer _heartTimer;

		// Token: 0x0400005A RID: 90
		private bool _showTCP;

		// Token: 0x0400005B RID: 91
		private bool _showLoading;

		// Token: 0x0400005C RID: 92
		private BindableCollection<string> _serialNumber = new BindableCollection<string>();

		// Token: 0x04000060 RID: 96
		private string _curserialNumber;

		// Token: 0x04000061 RID: 97
		private bool _canGetSN = true;

		// Token: 0x04000063 RID: 99
		private bool _showHelp;
	}
}
