/*
 * Bindable state of one server row in the main window. Every setter goes through SetProperty, so
 * the view hears only of real changes. No property here derives from another, so code elsewhere
 * must set the title, host, status text, colour and button flags.
 */
using System.Windows.Media;

namespace officeai_server_app
{
    /// <summary>
    /// 主窗口中一个服务器行的状态。
    /// </summary>
    public class SeverInfoViewModel : ViewModelBase
    {
        private string _Title;
        private bool _IsServerEnabled;
        /// <summary>
        /// The check box starts enabled. The other flags start false, and the strings and the brush
        /// start null.
        /// </summary>
        private bool _IsCheckBoxEnabled = true;
        private string _ServerHost;
        private string _StatusText;
        private Brush _StatusColor;
        private bool _IsServerConfigured;
        private EnumServerId _ServerId;
        private bool _ServerCanBeRun;
        private bool _IsSupportAddModel;

        public string Title { get => _Title; set => SetProperty(ref _Title, value); }

        public bool IsServerEnabled { get => _IsServerEnabled; set => SetProperty(ref _IsServerEnabled, value); }

        public bool IsCheckBoxEnabled { get => _IsCheckBoxEnabled; set => SetProperty(ref _IsCheckBoxEnabled, value); }

        public string ServerHost { get => _ServerHost; set => SetProperty(ref _ServerHost, value); }

        public string StatusText { get => _StatusText; set => SetProperty(ref _StatusText, value); }

        public Brush StatusColor { get => _StatusColor; set => SetProperty(ref _StatusColor, value); }

        public bool IsServerConfigured { get => _IsServerConfigured; set => SetProperty(ref _IsServerConfigured, value); }

        /// <summary>
        /// Until it is set, ServerId holds the enum's default, its first member Ollama, so every
        /// row reads as Ollama.
        /// </summary>
        public EnumServerId ServerId { get => _ServerId; set => SetProperty(ref _ServerId, value); }

        /// <summary>
        /// 为真时显示“启动”按钮。
        /// </summary>
        public bool ServerCanBeRun { get => _ServerCanBeRun; set => SetProperty(ref _ServerCanBeRun, value); }

        /// <summary>
        /// 为真时显示“添加模型”按钮。
        /// </summary>
        public bool IsSupportAddModel { get => _IsSupportAddModel; set => SetProperty(ref _IsSupportAddModel, value); }
    }
}
