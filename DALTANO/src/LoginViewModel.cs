/*
 * Login screen with two bound button captions, both set in the constructor. LoginNoPwd resolves
 * MainViewModel from the container, opens it as a window and closes this screen. LoginPwd reads
 * the PasswordBox, rejects empty or mismatching input with a message box, and on a match writes
 * only a masked console line.
 */
using StyletIoC;
using System;
using System.ComponentModel;
using System.Windows.Controls;
using IContainer = StyletIoC.IContainer;

namespace DALTANO
{
    //登录页面ViewModel
    public class LoginViewModel : Stylet.Screen
    {

        //IOC容器
        private readonly IContainer _container;
        private readonly Stylet.IWindowManager _windowManager;

        //界面上的无密码登录按钮文字

        private string _NoPwdValues;
        /// <summary>
        /// The setter returns early on an ordinal-equal value, so bindings get no redundant change
        /// notification. PwdValues follows the same pattern.
        /// </summary>
        public string NoPwdValues
        {
            get
            {
                return _NoPwdValues;
            }
            set
            {
                if (string.Equals(_NoPwdValues, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._NoPwdValues = value;
                this.OnPropertyChanged("NoPwdValues");
            }
        }

        //界面上的输入密码登录按钮文字
        private string _PwdValues;
        public string PwdValues
        {
            get
            {
                return _PwdValues;
            }
            set
            {
                if (string.Equals(_PwdValues, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._PwdValues = value;
                this.OnPropertyChanged("PwdValues");
            }
        }








        /// <summary>
        /// The constructor assigns the captions through the setters; each differs from the initial
        /// null, so each raises one change notification.
        /// </summary>
        public LoginViewModel(IContainer container, Stylet.IWindowManager windowManager)
        {
            _container = container;
            _windowManager = windowManager;
            NoPwdValues = "启动";
            PwdValues = "登录";
        }


        
        //界面上绑定的无密码登录
        public void LoginNoPwd()
        {
            // The main window is shown before RequestClose, so the login screen goes away only
            // after the next window is open.
            MainViewModel instance = _container.Get<MainViewModel>();
            _windowManager.ShowWindow(instance);
            
            this.RequestClose();
          }
        


        //界面上绑定的有密码登录
        public void LoginPwd(PasswordBox Password)
        {
            // Trim removes surrounding whitespace, so an entry of only spaces becomes "" and is
            // rejected by the empty check.
            string value = Password.Password.Trim().ToString();
            if (string.IsNullOrEmpty(value))
            {
                _windowManager.ShowMessageBox("password is empty");
                return;
            }
            // The comparison is ordinal and case-sensitive, so "Abc" and "abc" differ.
            if (!value.Equals("<LOGIN_PASSWORD>"))
            {
                _windowManager.ShowMessageBox("password is error");
                return;
            }
            System.Console.WriteLine("mima:{0}", "******");
        }
    }
}
