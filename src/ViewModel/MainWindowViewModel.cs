/*
 * Bindable state of the main window: one SeverInfoViewModel per server row plus two flags. The
 * flags notify the view through SetProperty only when their value changes. The three row objects
 * are created once and never replaced, since they have no setter.
 */
namespace officeai_server_app
{
    /// <summary>
    /// 主窗口的视图模型。
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        private bool _IsLoading;
        private bool _IsAutoStart;

        public SeverInfoViewModel CheckServer { get; } = new SeverInfoViewModel();

        public SeverInfoViewModel CheckOllamaServer { get; } = new SeverInfoViewModel();

        public SeverInfoViewModel CheckLMStudioServer { get; } = new SeverInfoViewModel();

        public bool IsLoading { get => _IsLoading; set => SetProperty(ref _IsLoading, value); }

        public bool IsAutoStart { get => _IsAutoStart; set => SetProperty(ref _IsAutoStart, value); }
    }
}
