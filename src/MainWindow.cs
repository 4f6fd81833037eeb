/*
 * Implements a tray-style WPF window that reads server addresses and switches from the INI file,
 * probes three local HTTP services (the Ollama, LMStudio and OfficeAI entries), and launches their
 * executables when asked. Window_Loaded runs the first round of checks in order, starts
 * officeai_server.exe if it does not answer, and then hands off to MonitorServerStatusAsync, which
 * re-probes and relaunches it roughly every six seconds. A named-pipe listener runs in parallel
 * and accepts one-line commands from other processes (show the window, return the server address,
 * shut down). Both background loops stop on the shared _AppCts, which only ExitService cancels.
 * All view-model and control updates from background threads go through Dispatcher.Invoke.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Serilog;

namespace officeai_server_app
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private HttpHelper _HttpHelper { get; set; }

        private IniOperations _IniOp { get; set; }

        private MainWindowViewModel _MainPageVM = new MainWindowViewModel();

        private ILogger _AppLogger { get; set; }

        /// <summary>
        /// Shared stop signal for MonitorServerStatusAsync and ListenForAppMessagesAsync; it is
        /// cancelled only in ExitService, and neither loop can be restarted afterwards because the
        /// source is never replaced.
        /// </summary>
        private CancellationTokenSource _AppCts { get; set; } = new CancellationTokenSource();

        private string _PrevOfficeAIServerHost { get; set; } = "";

        /// <summary>
        /// True until the startup sequence in Window_Loaded finishes. While it is set, a failed
        /// OfficeAI probe leaves the "?" status and ServerCanBeRun untouched, because Window_Loaded
        /// launches the executable itself right after that probe.
        /// </summary>
        private bool _IsFirstTime { get; set; } = true;

        private string _LocalAppData { get; set; }

        private string _LocalProgramsDir { get; set; }

        private string _OfficeAIServerExePath { get; set; }

        private string _OllamaServerExePath { get; set; }

        private string _LMStudioServerExePath { get; set; }

        private Process _OfficeAIServerProcess { get; set; }

        private const string IniSecGeneral = "general";

        private const string IniKeyServerAddress = "server_address";

        private const string IniKeyOllamaEnabled = "ollama_enabled";

        private const string IniKeyOllamaAddress = "ollama_address";

        private const string IniKeyLMStudioEnabled = "lmstudio_enabled";

        private const string IniKeyLMStudioAddress = "llmstudio_address";

        private const int PipeBufferSize = 1024;

        /// <summary>
        /// Cast once so the members used below (LangMgrGetStr for text lookup by key) are reachable
        /// without repeated casts.
        /// </summary>
        private App _App { get; set; } = (App)Application.Current;

        /// <summary>
        /// Pipe commands are matched by exact string equality after the received line is trimmed,
        /// so a client must send exactly one of these per line.
        /// </summary>
        private const string CmdShowWindow = "/show_window";
        private const string CmdShutDown = "/shutdown";
        private const string CmdGetServerHost = "/get_server_host";

        /// <summary>
        /// 主窗口构造函数，初始化组件和系统相关设置。
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = _MainPageVM;
            // Pins the working directory to the executable's folder, so the relative paths used
            // below ("logs/...", "config/server.ini", the .lnk and officeai_server.exe) resolve
            // beside the program even when it is started from a shortcut or another directory.
            Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionText = $"{version.Major}.{version.Minor}.{version.Build:D2}";
            // Log files roll daily or once they reach 1048576 * 5 = 5 MiB, whichever comes first,
            // and at most 31 files are kept; shared: true lets another process write to the same
            // file.
            _AppLogger = new LoggerConfiguration().WriteTo.File("logs/officeai_server_app.log",
                                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                    fileSizeLimitBytes: 1048576 * 5,
                                    shared: true,
                                    rollingInterval: RollingInterval.Day,
                                    rollOnFileSizeLimit: true,
                                    retainedFileCountLimit: 31)
                            .CreateLogger();

            _AppLogger.Information("Office AI server GUI started，version: " + versionText);

            _HttpHelper = new HttpHelper(_AppLogger);
            // Every ReadString, ReadBool, WriteString and WriteBool call in this class goes
            // through this one instance and the single "general" section.
            _IniOp = new IniOperations("config/server.ini", _AppLogger);
            _LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _LocalProgramsDir = Path.Combine(_LocalAppData, "Programs");
            // The helper executables are only ever checked with File.Exists and started through
            // StartServerApp; the other two paths are fixed locations under the per-user local
            // application data folder, not read from configuration.
            _OfficeAIServerExePath = Path.Combine(Environment.CurrentDirectory, "officeai_server.exe");
            _OllamaServerExePath = Path.Combine(_LocalProgramsDir, "ollama", "ollama app.exe");
            _LMStudioServerExePath = Path.Combine(_LocalAppData, "LM-Studio", "LM Studio.exe");

            Title = _App.LangMgrGetStr("AppTitle") + " v " + versionText;
        }

        /// <summary>
        /// 异步检测并更新指定服务器的配置状态，避免阻塞主线程。
        /// </summary>
        private async Task CheckAndUpdateServerAsync(Func<string, Task> checkServerAsync, string serverHost)
        {
            // Task.Run moves the whole check, including its HTTP await and its Dispatcher.Invoke
            // calls, onto a pool thread. The finally clears IsLoading even when the checker
            // throws, so the loading indicator cannot stay on.
            try
            {
                await Task.Run(() => checkServerAsync(serverHost));
            }
            finally
            {
                // 设置状态信息
                Dispatcher.Invoke(() =>
                {
                    _MainPageVM.IsLoading = false;
                });
            }
        }

        private void TestServerButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the SeverInfoViewModel row it belongs to; clicks
            // from anything else are ignored.
            if (!(((Button)sender).DataContext is SeverInfoViewModel item))
                return;

            if (string.IsNullOrEmpty(item.ServerHost))
                return;

            // IsLoading is set, then the handler sleeps 1500 ms on the UI thread before the check
            // is dispatched. RunServerButton_Click relies on this delay to give a freshly launched
            // process time to start before it is probed.
            _MainPageVM.IsLoading = true;
            Thread.Sleep(1500);
            switch (item.ServerId)
            {
                case EnumServerId.Ollama:
                    // The three checkers are passed as Func<string, Task>; StartCheckServerAsync
                    // returns Task<bool>, which converts because Task<bool> derives from Task, and
                    // its bool result is discarded here.
                    _ = CheckAndUpdateServerAsync(StartCheckOllamaServerAsync, item.ServerHost);
                    break;
                case EnumServerId.LMStudio:
                    _ = CheckAndUpdateServerAsync(StartCheckLMStudioServerAsync, item.ServerHost);
                    break;
                case EnumServerId.OfficeAI:
                    _ = CheckAndUpdateServerAsync(StartCheckServerAsync, item.ServerHost);
                    break;
                // No checker matches, so the flag set above is cleared immediately rather than in
                // CheckAndUpdateServerAsync.
                default:
                    Dispatcher.Invoke(() => { _MainPageVM.IsLoading = false; });
                    break;
            }
        }


        /// <summary>
        /// 更新状态文本标签，显示当前操作的状态信息。
        /// </summary>
        private void SetStatusText(string text)
        {
            // Every status message is also written to the log. Dispatcher.Invoke marshals to the
            // UI thread and waits, so the method can be called from the background checks.
            _AppLogger.Information(text);
            Dispatcher.Invoke(() =>
            {
                StatusLabel.Text = text;
            });
        }

        /// <summary>
        /// 设置服务器状态信息，包括地址、配置状态、文本描述及颜色。
        /// </summary>
        private void SetServerItemStatus(
            SeverInfoViewModel serverItem,
            string serverHost,
            bool isConfigured,
            string statusText,
            Brush statusColor)
        {
            // All four properties are assigned in one dispatcher call, so the UI never shows a
            // host from one check with a colour from another.
            Dispatcher.Invoke(() =>
            {
                serverItem.ServerHost = serverHost;
                serverItem.IsServerConfigured = isConfigured;
                serverItem.StatusText = statusText;
                serverItem.StatusColor = statusColor;
            });
        }

        /// <summary>
        /// 从配置文件中读取服务器地址。
        /// </summary>
        private string GetServerHostFromIni(string iniKey, string defaultValue = "")
        {
            try
            {
                // Passes defaultValue through to IniOperations, so a missing key yields the
                // caller's default.
                return _IniOp.ReadString(IniSecGeneral, iniKey, defaultValue);
            }
            catch (Exception ex)
            {
                _AppLogger.Error(ex, "读取ini文件失败");
                // A read failure returns "" rather than defaultValue. The Ollama and LMStudio
                // checkers then return early on the empty host, while StartCheckServerAsync
                // substitutes its own default.
                return "";
            }
        }

        /// <summary>
        /// 窗口加载完成后的初始化操作，包括服务器检测任务的触发。
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // GetCommandLineArgs()[0] is the program path, so Length > 1 means real arguments
            // exist. The window starts hidden unless "/show_window" is among them.
            var args = Environment.GetCommandLineArgs();
            if (args.Length > 1 && args.Contains(CmdShowWindow))
                Show();
            else
                Hide();
            // The pipe listener starts before any INI reads, so a second instance can reach this
            // one as soon as the window has loaded.
            startListenMessagesTask();

            // Defaults when a key is absent: Ollama checking is on and LMStudio checking is off.
            var ollamaEnabled = _IniOp.ReadBool(IniSecGeneral, IniKeyOllamaEnabled, true);
            var lmStudioEnabled = _IniOp.ReadBool(IniSecGeneral, IniKeyLMStudioEnabled, false);
            var ollamaServerHost = GetServerHostFromIni(IniKeyOllamaAddress, "http://127.0.0.1:11434");
            var lmStudioServerHost = GetServerHostFromIni(IniKeyLMStudioAddress, "http://127.0.0.1:1234");
            var serverHost = GetServerHostFromIni(IniKeyServerAddress, "http://127.0.0.1:11535");
            if (!string.IsNullOrEmpty(serverHost) && !serverHost.StartsWith("http"))
            {
                serverHost = "http://" + serverHost;
            }

            // Only the flag is loaded here; the Startup-folder shortcut is changed only from
            // SaveButton_Click.
            var isAutoStart = _IniOp.ReadBool(IniSecGeneral, "auto_start", false);
            _MainPageVM.IsAutoStart = isAutoStart;

            // Ollama服务配置
            _MainPageVM.CheckOllamaServer.Title = "Ollama:";
            _MainPageVM.CheckOllamaServer.IsServerEnabled = ollamaEnabled;
            _MainPageVM.CheckOllamaServer.ServerHost = ollamaServerHost;
            _MainPageVM.CheckOllamaServer.StatusText = "?";
            _MainPageVM.CheckOllamaServer.StatusColor = Brushes.Gray;
            _MainPageVM.CheckOllamaServer.IsServerConfigured = false;
            _MainPageVM.CheckOllamaServer.ServerId = EnumServerId.Ollama;

            // LMStudio服务配置
            _MainPageVM.CheckLMStudioServer.Title = "LMStudio:";
            _MainPageVM.CheckLMStudioServer.IsServerEnabled = lmStudioEnabled;
            _MainPageVM.CheckLMStudioServer.ServerHost = lmStudioServerHost;
            _MainPageVM.CheckLMStudioServer.StatusText = "?";
            _MainPageVM.CheckLMStudioServer.StatusColor = Brushes.Gray;
            _MainPageVM.CheckLMStudioServer.IsServerConfigured = false;
            _MainPageVM.CheckLMStudioServer.ServerId = EnumServerId.LMStudio;

            // Server Office服务配置   
            _MainPageVM.CheckServer.Title = "OfficeAI:";
            // The OfficeAI entry is always enabled, and its checkbox is disabled so the user
            // cannot turn it off.
            _MainPageVM.CheckServer.IsServerEnabled = true;
            _MainPageVM.CheckServer.IsCheckBoxEnabled = false;
            _MainPageVM.CheckServer.ServerHost = serverHost;
            _MainPageVM.CheckServer.StatusText = "?";
            _MainPageVM.CheckServer.StatusColor = Brushes.Gray;
            _MainPageVM.CheckServer.IsServerConfigured = false;
            _MainPageVM.CheckServer.ServerId = EnumServerId.OfficeAI;

            // Cleared by the last step of the task below, after all startup checks have finished.
            _MainPageVM.IsLoading = true;
            // The checks run one after another on a pool thread: Ollama and LMStudio only if
            // enabled, then OfficeAI. A failure in one checker is caught inside that checker and
            // does not stop the next.
            _ = Task.Run(async () =>
            {
                if (ollamaEnabled)
                    await StartCheckOllamaServerAsync(ollamaServerHost);

                if (lmStudioEnabled)
                    await StartCheckLMStudioServerAsync(lmStudioServerHost);

                // Runs while _IsFirstTime is still true. A negative result therefore only reports
                // false here, and the launch below replaces the "not running" or "not installed"
                // status.
                bool isServerRunning = await StartCheckServerAsync(serverHost);

                if (!isServerRunning)
                    StartServerApp(_OfficeAIServerExePath);

                // The flag is cleared before the monitor starts, so every later
                // StartCheckServerAsync call updates the entry fully. The monitor's first probe
                // comes about six seconds later and reflects whether the launch above worked.
                _IsFirstTime = false;

                // 启动对 Server 服务的监控
                _ = Task.Run(async () => await MonitorServerStatusAsync());

                Dispatcher.Invoke(() => _MainPageVM.IsLoading = false);
            });
        }

        /// <summary>
        /// 异步检测Ollama服务状态
        /// </summary>
        private async Task StartCheckOllamaServerAsync(string ollamaServerHost)
        {
            try
            {
                // An empty host (for example after a failed INI read) skips the check entirely and
                // leaves the entry as it was.
                if (string.IsNullOrEmpty(ollamaServerHost))
                    return;

                // The run button is disabled while probing and is re-enabled only on the branch
                // where the service is installed but not answering.
                Dispatcher.Invoke(() => _MainPageVM.CheckOllamaServer.ServerCanBeRun = false);
                SetStatusText(_App.LangMgrGetStr("FetchingOllamaServerConfig"));

                // 检测是否支持 /api/version 以显示添加模型
                bool isVersionSupported = await _HttpHelper.TestGetAsync($"{ollamaServerHost}/api/version");
                // A successful response to /api/version counts as "running" and also sets
                // IsSupportAddModel; a failure clears it.
                if (isVersionSupported)
                {
                    Dispatcher.Invoke(() => _MainPageVM.CheckOllamaServer.IsSupportAddModel = true);
                    SetServerItemStatus(
                        _MainPageVM.CheckOllamaServer,
                        ollamaServerHost,
                        true,
                        _App.LangMgrGetStr("Running"),
                        Brushes.Green);
                    SetStatusText(_App.LangMgrGetStr("OllamaServerConfigSuccess"));
                }
                else
                {
                    Dispatcher.Invoke(() => _MainPageVM.CheckOllamaServer.IsSupportAddModel = false);
                    // When the probe fails, the existence of the executable decides between "not
                    // running" (launchable, ServerCanBeRun = true) and "not installed"
                    // (ServerCanBeRun stays false).
                    if (File.Exists(_OllamaServerExePath))
                    {
                        Dispatcher.Invoke(() => _MainPageVM.CheckOllamaServer.ServerCanBeRun = true);

                        SetServerItemStatus(
                            _MainPageVM.CheckOllamaServer,
                            ollamaServerHost,
                            false,
                            _App.LangMgrGetStr("NotRunning"),
                            Brushes.Red);
                        SetStatusText(_App.LangMgrGetStr("ServiceIsNotRunning",
                            new object[] { "ollama" }));
                    }
                    else
                    {
                        SetServerItemStatus(
                            _MainPageVM.CheckOllamaServer,
                            ollamaServerHost,
                            false,
                            _App.LangMgrGetStr("NotInstalled"),
                            Brushes.Red);
                        SetStatusText(_App.LangMgrGetStr("ServiceIsNotInstalled",
                            new object[] { "ollama" }));
                    }

                }
            }
            catch (Exception ex)
            {
                // On an exception only the status line changes, with the exception message
                // appended; the entry keeps whatever status it had before.
                SetStatusText(_App.LangMgrGetStr("ServiceNotRunningOrInstalled",
                            new object[] { "ollama" }) + ex.Message);
            }
        }

        private async Task StartCheckLMStudioServerAsync(string lmStudioServerHost)
        {
            try
            {
                if (string.IsNullOrEmpty(lmStudioServerHost))
                    return;

                SetStatusText("正在检测LMStudio服务器配置...");
                // Same flow as the Ollama check, except that /v1/models is the probe endpoint and
                // the status texts are literal strings rather than looked up through
                // LangMgrGetStr.
                Dispatcher.Invoke(() => _MainPageVM.CheckLMStudioServer.ServerCanBeRun = false);
                // 检测是否支持 /v1/models 以显示模型
                bool areModelsSupported = await _HttpHelper.TestGetAsync($"{lmStudioServerHost}/v1/models");
                if (areModelsSupported)
                {
                    SetServerItemStatus(
                        _MainPageVM.CheckLMStudioServer,
                        lmStudioServerHost,
                        true,
                        "运行中",
                        Brushes.Green);
                    SetStatusText("LMStudio服务器配置正确");
                }
                else
                {
                    // 检测是否安装了 LMStudio 软件
                    if (File.Exists(_LMStudioServerExePath))
                    {
                        // Only here, with the executable present but not answering, is the
                        // LMStudio run button enabled.
                        Dispatcher.Invoke(() => _MainPageVM.CheckLMStudioServer.ServerCanBeRun = true);
                        SetServerItemStatus(
                            _MainPageVM.CheckLMStudioServer,
                            lmStudioServerHost,
                            false,
                            "未运行",
                            Brushes.Red);
                        SetStatusText("LMStudio服务器未运行或非默认端口运行");
                    } else
                    {
                        SetServerItemStatus(
                            _MainPageVM.CheckLMStudioServer,
                            lmStudioServerHost,
                            false,
                            "未安装",
                            Brushes.Red);
                        SetStatusText("LMStudio服务器未安装");
                    }
                }
            }
            catch (Exception ex)
            {
                // The entry's status is left untouched; only the status line reports the failure.
                SetStatusText("检测LMStudio服务器配置失败:" + ex.Message);
            }
        }

        /// <summary>
        /// 异步检测Office服务器状态。
        /// </summary>
        private async Task<bool> StartCheckServerAsync(string serverHost)
        {
            bool IsServerRunning = false;

            try
            {
                SetStatusText("正在检测Server服务器配置...");
                // Unlike the other two checks, an empty host is replaced with the default address
                // instead of skipping, so the OfficeAI service is always probed. The substituted
                // address is also written back into the entry by SetServerItemStatus on success.
                if (string.IsNullOrEmpty(serverHost))
                {
                    serverHost = "http://127.0.0.1:11535";
                }

                bool isServerConfigCorrect = await _HttpHelper.TestGetAsync(serverHost);
                if (isServerConfigCorrect)
                {
                    SetServerItemStatus(
                        _MainPageVM.CheckServer,
                        serverHost,
                        true,
                        "运行中",
                        Brushes.Green);
                    SetStatusText("OfficeAI服务器配置正确");

                    IsServerRunning = true;
                }
                else
                {
                    // On the first startup pass nothing is reported for a failed probe; later
                    // passes distinguish "not running" from "not installed" by checking whether
                    // officeai_server.exe exists beside the program.
                    if (!_IsFirstTime)
                    {
                        // 检测是否安装了 officeai_server.exe 软件
                        if (File.Exists(_OfficeAIServerExePath))
                        {
                            Dispatcher.Invoke(() => _MainPageVM.CheckServer.ServerCanBeRun = true);
                            SetServerItemStatus(
                                _MainPageVM.CheckServer,
                                serverHost,
                                false,
                                "未运行",
                                Brushes.Red);
                            SetStatusText("OfficeAI服务器未运行或非默认端口运行");
                        }
                        else
                        {
                            SetServerItemStatus(
                                _MainPageVM.CheckServer,
                                serverHost,
                                false,
                                "未安装",
                                Brushes.Red);
                            SetStatusText("OfficeAI服务器未安装");
                        }
                    }

                    IsServerRunning = false;
                }

                // After startup the run button is set to the opposite of the probe result. This
                // also disables it for a missing executable, overriding nothing on that branch
                // because it was never enabled there.
                if (!_IsFirstTime)
                {
                    Dispatcher.Invoke(() =>
                    {
                        _MainPageVM.CheckServer.ServerCanBeRun = !IsServerRunning;
                    });
                }
            }
            catch (Exception ex)
            {
                SetStatusText("检测Server服务器配置失败:" + ex.Message);
            }

            // An exception leaves the result false, so Window_Loaded treats it as "not running"
            // and launches the executable.
            return IsServerRunning;
        }

        /// <summary>
        /// 更改开机启动标识文件及文件路径
        /// </summary>
        /// <param name="IsAutoRun"></param>
        private void SetAutoRunShortcut(bool IsAutoRun)
        {
            try
            {
                // 开机自启动文件夹路径
                string StartupFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "OfficeAI server.lnk");
                // Autostart works by copying a shortcut shipped beside the executable into the
                // user's Startup folder under the same name.
                string SourceFilePath = Path.Combine(Environment.CurrentDirectory, "OfficeAI server.lnk");

                // 文件操作
                if (IsAutoRun)
                {
                    // Overwrites any existing shortcut; if the source .lnk is missing nothing
                    // happens and no error is logged.
                    if (File.Exists(SourceFilePath))
                        File.Copy(SourceFilePath, StartupFolderPath, true);
                }
                else
                {
                    // Disabling only removes the copy in the Startup folder; the source shortcut
                    // stays.
                    if (File.Exists(StartupFolderPath))
                        File.Delete(StartupFolderPath);
                }
            }
            catch (Exception ex)
            {
                _AppLogger.Error(ex, "设置开机启动项失败");
            }
        }
        /// <summary>
        /// 保存配置并可选择重启服务。
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // 验证服务器地址
            if (string.IsNullOrEmpty(_MainPageVM.CheckServer.ServerHost))
            {
                // Nothing is written while the OfficeAI address is empty; the other fields keep
                // their stored values.
                _ = MessageBox.Show("请设置OfficeAI服务器地址,否则无法正常使用OfficeAI本地服务功能。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 写入配置文件
            _IniOp.WriteString(IniSecGeneral, IniKeyServerAddress, _MainPageVM.CheckServer.ServerHost);

            // Users who have not enabled autostart are asked each time they save. A "No" leaves
            // the flag false, and the false value is still written and the shortcut removed below.
            if (!_MainPageVM.IsAutoStart)
            {
                var ret = MessageBox.Show("是否需要自动启动OfficeAI服务？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (ret == MessageBoxResult.Yes)
                    _MainPageVM.IsAutoStart = true;
            }

            // The flag is written before the shortcut is changed; a shortcut failure is only
            // logged, so the INI can say true while no shortcut exists.
            _IniOp.WriteBool(IniSecGeneral, "auto_start", _MainPageVM.IsAutoStart);
            SetAutoRunShortcut(_MainPageVM.IsAutoStart);

            // Turns a null host into "", so WriteString always receives a string.
            if (string.IsNullOrEmpty(_MainPageVM.CheckOllamaServer.ServerHost))
            {
                _MainPageVM.CheckOllamaServer.ServerHost = "";
            }
            _IniOp.WriteBool(IniSecGeneral, IniKeyOllamaEnabled, _MainPageVM.CheckOllamaServer.IsServerEnabled);
            _IniOp.WriteString(IniSecGeneral, IniKeyOllamaAddress, _MainPageVM.CheckOllamaServer.ServerHost);

            if (string.IsNullOrEmpty(_MainPageVM.CheckLMStudioServer.ServerHost))
            {
                _MainPageVM.CheckLMStudioServer.ServerHost = "";
            }
            _IniOp.WriteBool(IniSecGeneral, IniKeyLMStudioEnabled, _MainPageVM.CheckLMStudioServer.IsServerEnabled);
            _IniOp.WriteString(IniSecGeneral, IniKeyLMStudioAddress, _MainPageVM.CheckLMStudioServer.ServerHost);

            // 是否重启服务
            var btn = sender as Button;
            // The restart question is asked after every save, whether or not the OfficeAI address
            // changed.
            var result = MessageBox.Show("修改配置成功，是否需要重启OfficeAI服务？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // The button stays disabled until the restart task finishes, which prevents
                // overlapping restarts from repeated clicks.
                btn.IsEnabled = false;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // 关闭服务
                        _ = await _HttpHelper.TestGetAsync($"{_MainPageVM.CheckServer.ServerHost}/stop_service");
                        // The stop request's result is ignored. The fixed 4000 ms wait gives the
                        // old process time to exit before a new one is launched from the same
                        // executable.
                        await Task.Delay(4000);
                        StartServerApp(_OfficeAIServerExePath);
                    }
                    catch (Exception ex)
                    {
                        _AppLogger.Error(ex, "重启OfficeAI服务失败");
                    }
                    finally
                    {
                        // Runs even when the restart throws, so the button is always re-enabled
                        // and "保存成功" is shown in both cases.
                        Dispatcher.Invoke(() =>
                        {
                            btn.IsEnabled = true;
                            _ = MessageBox.Show("保存成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        });
                    }
                });
            }
            else
            {
                _ = MessageBox.Show("保存成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void StartServerApp(string exePath)
        {
            try
            {
                _AppLogger.Information("启动OfficeAI服务，路径：" + exePath);
                // Launched directly, without the shell and without a console window. A missing or
                // unstartable file raises an exception that is only logged, so callers get no
                // indication of failure.
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = exePath,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // Disposing only releases this app's handle; the server keeps running.
                Process.Start(startInfo)?.Dispose();
            }
            catch (Exception ex)
            {
                _AppLogger.Error(ex, "启动服务失败，路径：" + exePath);
            }
        }

        //Handing Window Closing
        //Event to Cancel Close and Minimise Window to Taskbar
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is always cancelled and the window only hidden, so the program keeps running
            // in the background. ExitService ends the program through Application.Current.Shutdown
            // instead.
            e.Cancel = true;
            Hide();
        }

        private void AppNotifyIcon_Click(object sender, RoutedEventArgs e)
        {
            Show();
        }

        // 启动监听服务
        private void startListenMessagesTask()
        {
            try
            {
                // The listener is fire-and-forget; its own try/catch keeps it alive between
                // connections, so this catch only sees failures to queue the task.
                _ = Task.Run(() => ListenForAppMessagesAsync());
            }
            catch (Exception)
            {
                _AppLogger.Error("listen messages task excepiton.");
            }
        }

        // 退出服务
        private void ExitService()
        {
            try
            {
                // Cancelling first makes the monitor loop stop relaunching the server it is about
                // to stop, and lets the pipe listener leave its loops.
                _AppCts.Cancel();
                _ = Task.Run(async () =>
                {
                    _ = await _HttpHelper.TestGetAsync($"{_MainPageVM.CheckServer.ServerHost}/stop_service");
                });

                // Blocks the calling thread, the UI thread when it comes from the pipe or the
                // menu, for 3 s so the /stop_service request can be sent before the program shuts
                // down; the request's result is never awaited.
                Thread.Sleep(3000);
            }
            catch (Exception exp)
            {
                _AppLogger.Error(exp, "退出服务失败");
            }
            finally
            {
                // Close is intercepted by Window_Closing and only hides the window; Shutdown is
                // the call that ends the application, and both run even if the steps above fail.
                Close();
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// 启动后台任务，定期检查服务器状态并根据需要启动服务。
        /// </summary>
        private async Task MonitorServerStatusAsync()
        {
            // The loop ticks about once a second and probes only when cnt passes 5. cnt runs 1 to
            // 5 without probing, then 6 triggers a probe and resets to 0, so a probe happens every
            // sixth tick, about six seconds apart plus the HTTP time.
            var cnt = 0;
            while (true)
            {
                //检查是否请求取消
                if (_AppCts.Token.IsCancellationRequested)
                    break;

                cnt++;
                // Cancellation is checked only at the top of each tick, so the loop ends within
                // roughly one second of ExitService.
                if (cnt > 5)
                {
                    cnt = 0;
                    var serverStatus = false;
                    try
                    {
                        // 服务状态
                        // http://127.0.0.1:11535
                        var result = await _HttpHelper.TestGetAsync(_MainPageVM.CheckServer.ServerHost);
                        // The host is read from the view model on each probe, so an address edited
                        // in the UI is used from the next probe on, even before it is saved.
                        if (result)
                        {
                            serverStatus = true;
                            SetServerItemStatus(
                                   _MainPageVM.CheckServer,
                                   _MainPageVM.CheckServer.ServerHost,
                                   true,
                                   "运行中",
                                   Brushes.Green);

                            Dispatcher.Invoke(() =>
                            {
                                _MainPageVM.CheckServer.ServerCanBeRun = false;

                                var serverAddr = _MainPageVM.CheckServer.ServerHost;
                                if (!string.IsNullOrEmpty(serverAddr) && serverAddr != _PrevOfficeAIServerHost)
                                {
                                    _PrevOfficeAIServerHost = serverAddr;
                                }
                            });
                        }
                    }
                    catch (Exception exp)
                    {
                        Console.WriteLine(exp.Message);
                    }

                    // Both a false result and an exception from the probe end here: the entry is
                    // marked not running and the executable is relaunched. A server that stays
                    // down is therefore started again on every probe, about every six seconds.
                    if (!serverStatus)
                    {
                        SetServerItemStatus(
                                   _MainPageVM.CheckServer,
                                   _MainPageVM.CheckServer.ServerHost,
                                   false,
                                   "未运行",
                                   Brushes.Red);

                        Dispatcher.Invoke(() => _MainPageVM.CheckServer.ServerCanBeRun = true);

                        try
                        {
                            // 检测是否安装了officeai_server.exe软件
                            if (File.Exists(_OfficeAIServerExePath))
                            {
                                // StartServerApp catches and logs its own errors, so this outer
                                // catch only covers File.Exists.
                                StartServerApp(_OfficeAIServerExePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            _AppLogger.Error(ex, "启动服务失败");
                        }
                    }
                }

                // The delay does not observe the token, so a cancelled monitor can still sleep out
                // the current second.
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// 异步监听来自其他应用程序的消息，常用于实现单实例程序或通信机制。
        /// </summary>
        private async Task ListenForAppMessagesAsync()
        {
            // Each iteration creates a fresh single-instance pipe server named App.ServerPipeName,
            // serves one client until it disconnects or sends an empty line, and then loops to
            // accept the next client.
            while (!_AppCts.Token.IsCancellationRequested)
            {
                try
                {
                    // Disposing the pipe at the end of the using block frees the name for the next
                    // iteration's server instance.
                    using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(App.ServerPipeName, PipeDirection.InOut))
                    {
                        _AppLogger.Information("Server waiting for connection...");
                        // Blocks the pool thread until a client connects; the cancellation token
                        // is not checked while waiting.
                        pipeServer.WaitForConnection();
                        _AppLogger.Information("Server connected.");

                        try
                        {
                            var sr = new StreamReader(pipeServer);
                            var sw = new StreamWriter(pipeServer)
                            {
                                AutoFlush = true
                            };
                            // One connection can carry several commands, one per line, with each
                            // reply written back on the same pipe.
                            while (!_AppCts.Token.IsCancellationRequested)
                            {
                                var message = "";
                                try
                                {
                                    message = await sr.ReadLineAsync();
                                    // ReadLineAsync returns null when the client closes its end;
                                    // that null and a blank line both fall into the empty check
                                    // below and end the session.
                                    message = message?.Trim();
                                }
                                catch (IOException ioe)
                                {
                                    _AppLogger.Error(ioe, "read message error.");
                                    break;
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(e.Message);
                                    break;
                                }

                                // An empty message ends only this connection, not the listener.
                                if (string.IsNullOrEmpty(message))
                                {
                                    _AppLogger.Information("Server received empty message.");
                                    break;
                                }

                                _AppLogger.Information($"Server received message: {message}");

                                // Shutdown runs synchronously on the UI thread, and the return
                                // ends the listener for good, without accepting further
                                // connections.
                                if (message == CmdShutDown)
                                {
                                    Dispatcher.Invoke(() => ExitService());
                                    return;
                                }

                                if (message == CmdShowWindow)
                                {
                                    Dispatcher.Invoke(() => Show());
                                }
                                else if (message == CmdGetServerHost)
                                {
                                    // The address is read on the UI thread and returned as a
                                    // single line. Write failures are ignored, so a client that
                                    // disconnects early does not end the session here; its next
                                    // read ends it.
                                    var serverHost = await Dispatcher.InvokeAsync(() => _MainPageVM.CheckServer.ServerHost);
                                    try
                                    {
                                        await sw.WriteLineAsync(serverHost);
                                    }
                                    catch (Exception) { }
                                }
                                else
                                {
                                    // 处理其他类型的消息
                                    _AppLogger.Warning("不支持的消息类型：" + message);
                                }

                                // A short pause between commands on the same connection.
                                await Task.Delay(100);
                            }

                            try
                            {
                                // Closing the reader and writer also closes the pipe stream
                                // underneath them; the using block then disposes it again.
                                sr.Close();
                            }
                            catch (Exception) { }

                            try
                            {
                                sw.Close();
                            }
                            catch (Exception) { }
                        }
                        catch (IOException ex)
                        {
                            Console.WriteLine("ERROR: {0}", ex.Message);
                        }
                    }
                }
                catch (Exception exp)
                {
                    _AppLogger.Error(exp, "listen messages task excepiton.");
                }
                finally
                {
                    _AppLogger.Information("Server disconnected.");
                }
            }
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // ExitService is queued back onto the UI thread after a 1 s delay, so the click
            // handler returns and the menu can close first.
            Task.Delay(1000).ContinueWith((Task t) => Dispatcher.InvokeAsync(() => ExitService()));
        }

        /// <summary>
        /// 启动所选服务，并对Ollama、LMStudio重新检测其状态。
        /// </summary>
        private void RunServerButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the Ollama and LMStudio entries are re-checked after launching, through
            // TestServerButton_Click and its 1500 ms pause.
            if (!(((Button)sender).DataContext is SeverInfoViewModel serverItem))
                return;

            switch (serverItem.ServerId)
            {
                case EnumServerId.Ollama:
                    StartServerApp(_OllamaServerExePath);
                    TestServerButton_Click(sender, e);
                    break;
                case EnumServerId.LMStudio:
                    StartServerApp(_LMStudioServerExePath);
                    TestServerButton_Click(sender, e);
                    break;
                case EnumServerId.OfficeAI:
                    StartServerApp(_OfficeAIServerExePath);
                    // The OfficeAI entry is not re-checked here; MonitorServerStatusAsync updates
                    // it on its next probe.
                    break;
                default:
                    return;
            }
        }

        private void AddModelButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens AddModelDialog as a modal window owned by and centred on this one; ShowDialog
            // blocks until it is closed, and its result is discarded.
            _ = new Window
            {
                Title = "添加模型",
                Owner = this,
                Content = new UserControl.AddModelDialog(),
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }.ShowDialog();
        }

        private void ViewLogsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Opens logs/local_service.log beside the executable through Process.Start when that
            // file exists; otherwise the click does nothing.
            string logFile = Path.Combine(Environment.CurrentDirectory, "logs", "local_service.log");
            if (File.Exists(logFile))
                Process.Start(logFile);
        }
    }
}
