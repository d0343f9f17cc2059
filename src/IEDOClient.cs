using System;
using System.Runtime.InteropServices;
using EDODB.CertificateManager;

namespace EDODB
{
    /// <summary>
    /// The Guid fixes the COM identity. Changing it, or reordering or inserting members, breaks COM
    /// clients already bound to this interface.
    /// </summary>
    [Guid("48813DE3-4CF8-40BE-BA6D-7AA24690C1BF")]
    [ComVisibleAttribute(true)]
    public interface IEDOClient
    {
        /// <summary>
        /// ИНН участника электронного документооборота
        /// </summary>
        string Inn { get; }
        /// <summary>
        /// Read-only like every other property here. Values change only through Login and the other
        /// methods.
        /// </summary>
        string Iuedo { get; }
        /// <summary>
        /// КПП участника электронного документооборота
        /// </summary>
        string Kpp { get; }

        /// <summary>
        /// Название организации
        /// </summary>
        string Orgname { get; }

        /// <summary>
        /// Имя лица подключившегося к ЭДО
        /// </summary>
        string Person { get; }
        /// <summary>
        /// Равно <c>True</c> если доступ в БД разрешен
        /// </summary>
        bool Status { get; }
        /// <summary>
        /// Идентификатор абонента зарегистрированного в ЭДО
        /// </summary>
        string Username { get; }

        /// <summary>
        /// Выполняет подключение к ЭДО
        /// </summary>
        /// <param name="login">Логин</param>
        /// <param name="password">Пароль</param>
        void Login(string login, string password);
        /// <summary>
        /// Takes a plain URL string. Per the declaration, SetProxy additionally takes user,
        /// password and domain.
        /// </summary>
        void SetBaseUrl(string url);
        
         /// <summary>
        /// Установка прокси-сервера с параметрами
        /// </summary>
        void SetProxy(string url, string proxyUser, string proxyPassword, string domain);
        
    }
}
