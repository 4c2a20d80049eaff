/*
 * Runs a CassiniDev Server that serves a chosen folder on a chosen port, with a window and a tray
 * icon whose menu mirrors the start and stop buttons. ServiceStart builds a new Server from the
 * Port and Rootpath text boxes, starts it and subscribes to RequestComplete. It then switches the
 * buttons, text boxes and menu items to the running state, and ServiceStop switches them back.
 * Request events write to the log through the Dispatcher so that the updates run on the window's
 * thread. Closing the window removes the icon and shuts the server down, ignoring any error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CassiniDev;
using System.Net;
using System.Diagnostics;
using System.Windows.Forms;

namespace DotLiteServer2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays null until the first ServiceStart, and each start replaces it with a new instance.
        /// </summary>
        private Server server;
        private NotifyIcon notifyIcon;

        public MainWindow()
        {           
            InitializeComponent();
            // Starting state matches what ServiceStop sets: browse (button1) and start (button2)
            // are on, while stop (button3), restart (button4) and preview (button5) are off.
            this.button1.IsEnabled = true;
            this.button2.IsEnabled = true;
            this.button3.IsEnabled = false;
            this.button4.IsEnabled = false;
            this.button5.IsEnabled = false;

            // 创建NotifyIcon
            notifyIcon = new NotifyIcon();
            notifyIcon.Text = ".NET2 WEB 测试服务器";
            notifyIcon.Icon = DotLiteServer2.Properties.Resources.icon;
            notifyIcon.Visible = true;
            notifyIcon.DoubleClick += new EventHandler(notifyIcon_DoubleClick);

            // 添加菜单项 启动/停止
            System.Windows.Forms.MenuItem miStart = new System.Windows.Forms.MenuItem("启动");
            miStart.Click += new EventHandler(start_Click);

            System.Windows.Forms.MenuItem miStop = new System.Windows.Forms.MenuItem("停止");
            miStop.Click += new EventHandler(stop_Click);
            // Stop stays unavailable from the tray until a start succeeds.
            miStop.Enabled = false;

            // 为图标添加 菜单项“退出”            
            System.Windows.Forms.MenuItem miExit = new System.Windows.Forms.MenuItem("退出");
            miExit.Click += new EventHandler(exit_Click);

            // 添加菜单项
            System.Windows.Forms.MenuItem[] mnuItems = new System.Windows.Forms.MenuItem[] { miStart, miStop, miExit };

            // ServiceStart and ServiceStop toggle the items by index 0 (start) and 1 (stop), so
            // this order must be kept.
            notifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu(mnuItems);         

            this.Rootpath.Text = System.AppDomain.CurrentDomain.BaseDirectory;
            this.Port.Text = "80";
            this.Closing += new System.ComponentModel.CancelEventHandler(MainWindow_Closing);
        }

        // 退出
        private void exit_Click(Object sender, EventArgs e)
        {
            App.Current.Shutdown(-1);
        }

        // 停止
        private void stop_Click(Object sender, EventArgs e)
        {
            ServiceStop();
        }

        // 启动
        private void start_Click(Object sender, EventArgs e)
        {
            ServiceStart();
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            // Restores a minimized window. It does not call Show or Activate.
            WindowState = WindowState.Normal;
        }


        // 服务器收到请求
        private void server_RequestComplete(object sender, RequestEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(delegate
                {
                    this.textLog.AppendText("Request:" + e.RequestLog.Url + "\r\n");
                    // The log is trimmed to its last 1000 characters once it passes 10000. For
                    // example, 10050 characters gives Substring(9050, 1000).
                    if (this.textLog.Text.Length > 10000)
                    {
                        this.textLog.Text = this.textLog.Text.Substring(
                            this.textLog.Text.Length - 1000, 1000);
                    }
                    this.textLog.ScrollToEnd();
                }));
        }

        // 关闭程序
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.notifyIcon.Visible = false;
            this.notifyIcon.Dispose();
            try
            {
                // If no server was ever started, this call fails on null, and the empty catch
                // absorbs it.
                this.server.ShutDown();
            }
            catch { }
        }

        // 选择文件目录
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog folderDlg = new FolderBrowserDialog();            
            if (System.Windows.Forms.DialogResult.OK == folderDlg.ShowDialog())
            {
                this.Rootpath.Text = folderDlg.SelectedPath;
            }
            
        }

        // 启动服务器
        private bool ServiceStart()
        {
            int port;
            // A non-numeric port is logged and nothing else changes. The server field and the UI
            // keep their previous state.
            if (!Int32.TryParse(this.Port.Text, out port))
            {
                this.textLog.AppendText("端口无效: " + this.Port.Text + "\r\n");
                this.textLog.ScrollToEnd();
                return false;
            }
            // Serves the folder at virtual path "/" and listens on all local interfaces. The other
            // arguments are passed exactly as shown.
            this.server = new Server(port,
                                    "/",
                                   this.Rootpath.Text,
                                    IPAddress.Any,
                                    "",
                                    0, false, false);
            try
            {
                // A start failure, such as a port already in use, is logged. False is returned so
                // that callers can stop early.
                this.server.Start();
            }
            catch (Exception ex)
            {
                this.textLog.AppendText("服务器启动失败: " + ex.Message + "\r\n");
                this.textLog.ScrollToEnd();
                return false;
            }

            this.textLog.AppendText("服务器运行中...\r\n");
            this.textLog.AppendText(server.PhysicalPath + "\r\n");
            this.textLog.AppendText(server.RootUrl + "\r\n");
            this.textLog.ScrollToEnd();

            // The handler is attached after a successful start. Because every start creates a new
            // Server, each instance gets the handler once.
            this.server.RequestComplete += new EventHandler<RequestEventArgs>(server_RequestComplete);

            this.button1.IsEnabled = false;
            this.button2.IsEnabled = false;
            this.button3.IsEnabled = true;
            this.button4.IsEnabled = true;
            this.button5.IsEnabled = true;

            // Port and root are locked while running, so the preview URL and a restart use the
            // values the server was built with.
            this.Port.IsReadOnly = true;
            this.Rootpath.IsReadOnly = true;

            notifyIcon.ContextMenu.MenuItems[0].Enabled = false;
            notifyIcon.ContextMenu.MenuItems[1].Enabled = true;   
            return true;
        }

        // 停止服务器
        private void ServiceStop()
        {
            // Calls ShutDown on the current instance. The next start builds a new Server rather
            // than reusing this one.
            this.server.ShutDown();
            this.textLog.AppendText("服务器已停止...\r\n");
            this.textLog.ScrollToEnd();

            this.button1.IsEnabled = true;
            this.button2.IsEnabled = true;
            this.button3.IsEnabled = false;
            this.button4.IsEnabled = false;
            this.button5.IsEnabled = false;

            this.Port.IsReadOnly = false;
            this.Rootpath.IsReadOnly = false;

            notifyIcon.ContextMenu.MenuItems[0].Enabled = true;
            notifyIcon.ContextMenu.MenuItems[1].Enabled = false;   
        }

        // 停止
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            ServiceStop();
        }

        // 开始
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            ServiceStart();
        }

        // 浏览器预览
        private void button5_Click(object sender, RoutedEventArgs e)
        {
            // Opens the default browser on localhost using the Port text. That text is read-only
            // while the server runs.
            Process.Start("http://localhost:" + this.Port.Text + "/");
        }

        // 重启服务器
        private void button4_Click(object sender, RoutedEventArgs e)
        {
            ServiceStop();
            // On a failed start the UI stays in the stopped state that ServiceStop set, and the
            // restart message is skipped.
            if (!ServiceStart()) return;
            this.textLog.AppendText("服务器已重启...\r\n");
            this.textLog.ScrollToEnd();
        }
    }
}
