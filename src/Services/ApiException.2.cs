using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace ClassMasterWPF.Services;

public class ApiException : Exception
{
    /// <summary>
    /// The message is passed to the base Exception unchanged.
    /// </summary>
    public ApiException(string message) : base(message) { }
}
