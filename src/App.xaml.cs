/*
 * Prepares the machine for the vGamePad. The constructor adds the vJoy install folder that matches
 * the process bitness to the native DLL search path, so it must run before any NativeMethods call
 * loads vJoyInstall.dll. The startup handler then checks that vJoy is installed and writes a HID
 * report descriptor into the vjoy Device01 registry parameters. It then asks the driver to reload
 * and copies vJoyInterface.dll into the current directory. The unhandled-exception handler shows
 * any error message and exits.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Threading;
using System.IO;
namespace vGamePadSetting
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public string DllPath = "";
        public App()
        {
            //DLLのパスを設定
            DllPath = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\vJoy\");
            // IntPtr.Size is 8 in a 64-bit process, so DllPath ends in vJoy\x64, and otherwise in
            // vJoy\x86, with no trailing backslash.
            if (IntPtr.Size == 8)
            {
                DllPath += "x64";
            }
            else
            {
                DllPath += "x86";
            }

            /*
             * No parameter - default behaviour
             */
            NativeMethods.SetDllDirectory(null);
            /*
             * Adds a path to the DLL search order
             */
            NativeMethods.SetDllDirectory(DllPath);

        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {

            //vJoyが正しくインストールされているか確認
            bool is_installed = NativeMethods.is_vjoy_installed();
            if (!is_installed) throw new vJoyInstallException("vJoyが正しくインストールされていません。");

            //レジストリ書き換え処理
            //計量化ばーじょんのレポートディスクリプタに変更

            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\vjoy\Parameters\Device01"))
            {
                // SetValue stores the byte array as a binary value and its length as a DWORD, so
                // the two values must be written from the same array to stay consistent.
                rk.SetValue("HidReportDesctiptor", G_DefaultReportDescriptor205);
                rk.SetValue("HidReportDesctiptorSize", G_DefaultReportDescriptor205.Length);
            }

            //ドライバフォーマット再読み込みしたげる
            NativeMethods.refresh_vjoy();

            //vJoyInterfaceのDLLをコピーしたげる
            string workDir = Directory.GetCurrentDirectory();
            // The backslash is added here because DllPath has none, and overwrite is true so
            // running setup again replaces an earlier copy.
            File.Copy(DllPath + "\\vJoyInterface.dll", workDir + "\\vJoyInterface.dll", true);

            MessageBox.Show("vGamePadの設定が完了しました。", "vGamePad環境設定" , MessageBoxButton.OK, MessageBoxImage.Information);
            //終了
            Shutdown();
        }

        internal static byte[] G_DefaultReportDescriptor205 = new byte[]{0x05,0x01,0x15,0x00,0x09,0x04,0xA1,0x01,0x05,0x01,0x85,0x01,0x09,0x01,0x15,0x00,0x26,0xFF,0x7F,0x75,0x20,0x95,0x01,0xA1,0x00,0x09,0x30,0x81,0x02,0x09,0x31,0x81,0x02,0x09,0x32,0x81,0x02,0x81,0x01,0x81,0x01,0x09,0x35,0x81,0x02,0x81,0x01,0x81,0x01,0xC0,0x15,0x00,0x25,0x03,0x35,0x00,0x46,0x0E,0x01,0x65,0x14,0x75,0x04,0x95,0x01,0x09,0x39,0x81,0x02,0x95,0x1F,0x81,0x01,0x05,0x09,0x15,0x00,0x25,0x01,0x55,0x00,0x65,0x00,0x19,0x01,0x29,0x0C,0x75,0x01,0x95,0x0C,0x81,0x02,0x75,0x74,0x95,0x01,0x81,0x01,0xC0};

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message, "vGamePad環境設定", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled stops WPF's default crash behaviour, and Shutdown(-1)
            // still ends the app with a nonzero exit code.
            e.Handled = true;
            Shutdown(-1);
        }
    }
    public class vJoyInstallException : Exception
    {
        public vJoyInstallException() { }
        public vJoyInstallException(string message) : base(message) { }
        public vJoyInstallException(string message, Exception inner) : base(message, inner) { }
    }
    public static class NativeMethods
    {
        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool SetDllDirectory(string lpPathName);
        [DllImport("vJoyInstall.dll")]
        static extern internal bool is_vjoy_installed();
        [DllImport("vJoyInstall.dll")]
        static extern internal void refresh_vjoy();
    }
}
