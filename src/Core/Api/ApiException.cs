using System;
using System.Net;
using System.Threading.Tasks;

namespace TordaNia.Core.Api
{
    /// <summary>Ответ сервера не 2xx (или непригодный): код и текст сервера.</summary>
    internal sealed class ApiException : Exception
    {
        public ApiException(int statusCode, string serverMessage)
            : base(string.IsNullOrWhiteSpace(serverMessage) ? "Ошибка сервера (" + statusCode + ")" : serverMessage.Trim())
        {
            StatusCode = statusCode;
            ServerMessage = string.IsNullOrWhiteSpace(serverMessage) ? null : serverMessage.Trim();
        }

        public int StatusCode { get; private set; }

        /// <summary>Текст из ответа сервера; null, если сервер ничего не сказал.</summary>
        public string ServerMessage { get; private set; }
    }

    /// <summary>Текст ошибки для пользователя.</summary>
    internal static class ApiErrorMessage
    {
        public static string FromException(Exception ex)
        {
            if (ex == null) return "Что-то пошло не так";
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                var api = cur as ApiException;
                if (api != null)
                {
                    if (api.ServerMessage != null) return api.ServerMessage;
                    if (api.StatusCode == 401) return "Сессия истекла — войдите снова";
                    if (api.StatusCode >= 500) return "Сервер временно недоступен. Попробуйте позже.";
                    return api.Message;
                }
            }
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                if (cur is TaskCanceledException || cur is TimeoutException
                    || (cur is WebException && ((WebException)cur).Status == WebExceptionStatus.Timeout))
                    return "Сервер не отвечает. Попробуйте позже.";
            }
            // A timeout has answered above, so what the API counts as a transport failure here is a
            // failed connection.
            if (MobileApi.IsTransport(ex)) return "Нет соединения с сервером. Проверьте интернет.";
            return ex.Message;
        }
    }
}
