using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace officeai_server_app.UserControl
{
    /// <summary>
    /// AddModelDialog.xaml 的交互逻辑
    /// </summary>
    public partial class AddModelDialog : Border
    {
        public AddModelDialog()
        {
            InitializeComponent();
        }

        
        private async void AddModelBtn_Click(object sender, RoutedEventArgs e)
        {
            
            // Trimming makes a whitespace-only name count as empty.
            string strInputValue = ModelNameInput.Text.Trim();
            if (string.IsNullOrEmpty(strInputValue))
            {
                MessageBox.Show("模型名称不能为空！");
                return;
            }

            // Only the per-user install location, LocalApplicationData\Programs\ollama, is
            // checked.
            string strExePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ollama", "ollama.exe");
            if (!File.Exists(strExePath))
            {
                MessageBox.Show("ollama.exe不存在，请先安装ollama！");
                return;
            }

            // Quotes are stripped before wrapping the name in quotes, so the name always reaches
            // the runner as one argument to pull.
            string strArgs = string.Format("pull \"{0}\"", strInputValue.Replace("\"", string.Empty));
            using (Process process = new Process
            {
                StartInfo = { FileName = strExePath, Arguments = strArgs, UseShellExecute = false, CreateNoWindow = true }
            })
            {
                process.Start();
                // The wait runs off the UI thread, so the dialog stays responsive during the pull.
                await Task.Run(() => process.WaitForExit());
                // A non-zero exit code means the pull failed, e.g. an unknown model name or a
                // network error.
                MessageBox.Show(process.ExitCode == 0 ? "模型添加成功！" : "模型添加失败，请检查模型名称或网络！");
            }
        }

        private void FillModelNameBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only the suggestion buttons use this handler, and their Content is the model name.
            ModelNameInput.Text = ((Button)sender).Content.ToString();
        }
    }
}
