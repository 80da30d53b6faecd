using System;

namespace TordaNia.Core.Vpn
{
    /// <summary>Фатальная ошибка подключения — показываем пользователю и не ретраим.</summary>
    internal sealed class VpnFatalException : Exception
    {
        /// <summary>
        /// The message is meant to be shown to the user as given.
        /// </summary>
        public VpnFatalException(string message) : base(message) { }
    }

    /// <summary>Пользователь отказался дать права администратора (для TUN-режима).</summary>
    internal sealed class ElevationDeclinedException : Exception
    {
        public ElevationDeclinedException()
            : base("Нет разрешения администратора") { }
    }
}
