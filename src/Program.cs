/*
 * Starts the application. It forces TLS 1.2 for outgoing connections, caps concurrent connections
 * per endpoint at four, marks the process DPI-aware, and then runs MainWindow on the STA thread
 * until the window closes.
 */
using System;
using System.Net;
using System.Windows.Forms;
using System.Runtime.InteropServices;

// 常用软件 Windows 工具：只从厂商官方地址下载；实际下载后验证官方数字签名。
namespace Cyrilia.Downloads
{
    internal static class Program
    {
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
        [STAThread] public static void Main()
        {
            // .NET Framework 在现代 Windows 上仍可能沿用 SSL3/TLS1.0 默认值；必须显式要求 TLS 1.2。
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; ServicePointManager.DefaultConnectionLimit = 4;
            // This call must come before any window is created.
            SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
        }
    }
}
