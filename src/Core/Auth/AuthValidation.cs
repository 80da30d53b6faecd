/*
 * Checks login and registration input before any request is sent and returns the first problem as
 * a message, or null. Screens choose which field to highlight by words inside these messages, so
 * rewording them can move where an error appears.
 */
using System.Text.RegularExpressions;

namespace TordaNia.Core.Auth
{
    /// <summary>
    /// Проверка форм входа и регистрации до запроса. Возвращает текст ошибки или null.
    /// Экраны выбирают поле по словам в тексте: "email", "парол", "совпад".
    /// </summary>
    internal static class AuthValidation
    {
        public const int MinPasswordLength = 8;

        private static readonly Regex Email = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        public static string ValidateLogin(string email, string password)
        {
            string e = CheckEmail(email);
            if (e != null) return e;
            if (string.IsNullOrEmpty(password)) return "Введите пароль";
            return null;
        }

        public static string ValidateRegister(string email, string password, string password2)
        {
            string e = CheckEmail(email);
            if (e != null) return e;
            if (string.IsNullOrEmpty(password)) return "Введите пароль";
            // Length counts UTF-16 code units, so some emoji count as two characters.
            if (password.Length < MinPasswordLength) return "Пароль должен быть не короче " + MinPasswordLength + " символов";
            if (password != password2) return "Пароли не совпадают";
            return null;
        }

        private static string CheckEmail(string email)
        {
            // The trim applies only to the check; the caller's value is not changed here.
            string e = (email ?? "").Trim();
            if (e.Length == 0) return "Введите email";
            if (!Email.IsMatch(e)) return "Проверьте email: нужен адрес вида name@example.com";
            return null;
        }
    }
}
