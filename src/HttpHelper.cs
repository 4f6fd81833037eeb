using System;
using System.Net.Http;
using System.Threading.Tasks;
using Serilog;

namespace officeai_server_app
{
    /// <summary>
    /// 通过HTTP请求检测服务器是否在运行。
    /// </summary>
    public class HttpHelper
    {
        // A short timeout keeps a host that never answers from holding the checks, the monitor
        // loop or the exit.
        private static readonly HttpClient _Client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

        private ILogger _Logger { get; set; }

        public HttpHelper(ILogger logger)
        {
            _Logger = logger;
        }

        /// <summary>
        /// 发送GET请求，服务器返回成功状态码时为true；其他状态码、无法连接或地址无效时为false，不抛出异常。
        /// </summary>
        public async Task<bool> TestGetAsync(string url)
        {
            try
            {
                using (var response = await _Client.GetAsync(url))
                {
                    if (!response.IsSuccessStatusCode)
                        _Logger.Warning("GET {Url} 返回 {StatusCode}", url, (int)response.StatusCode);
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                _Logger.Warning("GET {Url} 失败: {Message}", url, ex.Message);
                return false;
            }
        }
    }
}
