/*
 * Identifies each of the three server rows through SeverInfoViewModel.ServerId.
 */
namespace officeai_server_app
{
    /// <summary>
    /// 主窗口中每一行所对应的服务器。
    /// </summary>
    public enum EnumServerId
    {
        Ollama,
        LMStudio,
        OfficeAI
    }
}
