using System.Windows;

namespace officeai_server_app
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// 其他程序与本程序通信的命名管道名称。
        /// </summary>
        public const string ServerPipeName = "officeai_server_app";

        /// <summary>
        /// 从语言资源 Lang/zh-CN.xaml 中取出界面文字，并用参数格式化。
        /// </summary>
        public string LangMgrGetStr(string key, object[] args = null)
        {
            var text = TryFindResource(key) as string ?? key;
            return args == null ? text : string.Format(text, args);
        }
    }
}
