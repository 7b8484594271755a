using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using ClassMasterWPF.Models;

namespace ClassMasterWPF.Services
{
    /// <summary>
    /// 翼校通 API 异常。Message 字段直接是接口返回的 message（中文），
    /// UI 层应该直接用它当 Toast 展示，避免再翻译一遍。
    /// </summary>
    public class ApiException : Exception
    {
        /// <summary>
        /// The message is passed unchanged to Exception.Message.
        /// </summary>
        public ApiException(string message) : base(message) { }
    }
}
