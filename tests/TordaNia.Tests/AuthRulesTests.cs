/*
 * Checks two parts of sign-in in isolation: AuthValidation's checks of the login and register
 * fields, and ApiErrorMessage.FromException, which turns a failure into the text a screen shows.
 * The validation theory never compares whole message texts. LoginField and RegisterField map each
 * message to the field it names by searching for words, so only the chosen field is asserted.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using TordaNia.Core.Api;
using TordaNia.Core.Auth;
using Xunit;

namespace TordaNia.Tests
{
    /// <summary>The sign-in checks before a request, and the texts the screens show when a request fails.</summary>
    public class AuthRulesTests
    {
        // The field the sign-in screens (ScreensAuth) highlight, found by the words they search for.
        static string LoginField(string v) =>
            v == null ? null : (v.Contains("email") ? "email" : "") + (v.Contains("парол") || v.Contains("Парол") ? "password" : "");
        /// <summary>
        /// A null message means the form passed; any other message mentioning neither email nor a
        /// mismatch falls back to "password".
        /// </summary>
        static string RegisterField(string v) =>
            v == null ? null : v.Contains("email") || v.Contains("Email") ? "email" : v.Contains("совпад") ? "password2" : "password";

        [Theory]
        [InlineData("", "secret", null, "email")]
        [InlineData("anna", "secret", null, "email")]
        [InlineData("anna@example", "secret", null, "email")]
        [InlineData(" anna@example.com ", "", null, "password")]
        [InlineData(" anna@example.com ", "x", null, null)]
        [InlineData("a b@example.com", "Long-pass-1", "Long-pass-1", "email")]
        [InlineData("new@example.com", "", "", "password")]
        [InlineData("new@example.com", "Short-1", "Short-1", "password")]
        [InlineData("new@example.com", "Long-pass-1", "Long-pass-2", "password2")]
        [InlineData("new@example.com", "Long-pass", "Long-pass", null)]
        public void SignInValidation_MessageNamesTheFieldTheScreenHighlights(string email, string password, string password2, string field)
        {
            if (password2 == null) Assert.Equal(field, LoginField(AuthValidation.ValidateLogin(email, password)));
            else Assert.Equal(field, RegisterField(AuthValidation.ValidateRegister(email, password, password2)));
        }

        [Fact]
        public void ApiErrorText_ServerMessageOrPlainRussianPhrase()
        {
            // These are the shared texts for a dropped connection and for a server that does not
            // answer.
            const string noConnection = "Нет соединения с сервером. Проверьте интернет.";
            const string noAnswer = "Сервер не отвечает. Попробуйте позже.";
            // The server's own words win, also when the failure comes wrapped.
            Assert.Equal("Неверный пароль", ApiErrorMessage.FromException(new ApiException(400, "  Неверный пароль ")));
            // The ApiException is found two levels deep, inside an InvalidOperationException
            // inside an AggregateException.
            Assert.Equal("Ключ уже привязан", ApiErrorMessage.FromException(
                new AggregateException(new InvalidOperationException("x", new ApiException(409, "Ключ уже привязан")))));
            // Without a usable message, 401 gives the session-expired text, 502 gives the
            // temporary-outage text, and 404 gives a text containing the code.
            Assert.Equal("Сессия истекла — войдите снова", ApiErrorMessage.FromException(new ApiException(401, null)));
            Assert.Equal("Сервер временно недоступен. Попробуйте позже.", ApiErrorMessage.FromException(new ApiException(502, " ")));
            Assert.Contains("404", ApiErrorMessage.FromException(new ApiException(404, null)));
            // HttpClient's timeout is a cancelled task; a timeout beats the connection error around it.
            Assert.Equal(noAnswer, ApiErrorMessage.FromException(new TaskCanceledException()));
            Assert.Equal(noAnswer, ApiErrorMessage.FromException(new WebException("t", WebExceptionStatus.Timeout)));
            // A TimeoutException inside HttpRequestException counts as no answer.
            Assert.Equal(noAnswer, ApiErrorMessage.FromException(new HttpRequestException("h", new TimeoutException())));
            // A refused socket inside a WebException inside an HttpRequestException counts as no
            // connection, as does a bare IOException.
            Assert.Equal(noConnection, ApiErrorMessage.FromException(
                new HttpRequestException("h", new WebException("w", new SocketException((int)SocketError.ConnectionRefused)))));
            Assert.Equal(noConnection, ApiErrorMessage.FromException(new IOException("reset")));
            // Any other exception shows its own message, and null gives the generic phrase.
            Assert.Equal("Что-то другое", ApiErrorMessage.FromException(new InvalidOperationException("Что-то другое")));
            Assert.Equal("Что-то пошло не так", ApiErrorMessage.FromException(null));
        }
    }
}
