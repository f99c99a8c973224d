using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace BriviRix
{
    /// <summary>
    /// используется для синхронизации запросов БД
    /// </summary>
    public interface  IDataBase
    {
        /// <summary>
        ///     проверяет что обработчик подключен к источнику данных
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// получить имя читателя
        /// </summary>
        /// <param name="clientID">идентификатор пользователя (читателя)</param>
        /// <param name="debt"></param>
        /// <param name="pinCode">ПИН-код читателя; IsPinOk говорит, совпал ли он</param>
        /// <returns></returns>
        UserWithPin GetClientName(string clientID, out UserDebt debt, string pinCode = null);

        /// <summary> получить информацию о книги  </summary>
        /// <param name="docID">штрих-код документа</param>        
        DocInfo GetDocInfo(string docID);

        /// <summary> получить состояние книги </summary>
        /// <param name="docID">штрих-код документа</param>
        string GetDocState(string docID);

        /// <summary>
        ///     обработку выдачи книг
        /// </summary>
        /// <param name="clientID">штрих-код читателя</param>
        /// <param name="bookID">штрих-код книги</param>
        /// <returns></returns>
        CheckoutResult Checkout(string clientID, string bookID);

        /// <summary>
        ///     обработка возврата книг
        /// </summary>
        /// <param name="docID">штрих-код книги</param>
        /// <returns></returns>
        CheckinResult Checkin(string docID);

        /// <summary>
        /// список книг, заказанных (запрошенных) пользователем, в данный момент каталогизированных на станции
        /// </summary>
        List<string> GetRequestedDocs(string clientID);

        /// <summary>
        /// список рекомендуемых читателю книг
        /// </summary>
        List<string> GetRecomendedDocs(string clientID);

        /// <summary>
        /// продление книги
        /// </summary>
        /// <param name="itemID">штрихкод книги</param>
        /// <param name="clientId">штрихкод читателя</param>
        /// <param name="date">дата возврата</param>
        /// <param name="message">пожелания что сказать пользователю (если требуются)</param>
        /// <returns>успешность операции</returns>
        bool Renew(string itemID, string clientId, DateTime date, out string message);

        /// <summary> разорвать соединение </summary>
        bool Disconnect();

        /// <summary> соединиться (проверяет, нужно ли устанавливать соединение) и установить required </summary>
        bool Connect();

        /// <summary>
        /// доступна ли БД (есть ли подключение, и получен ли IsDbOk)
        /// </summary>
        bool IsDbOk { get; }

        /// <summary>
        /// получить перечень штрихкодов взятых пользователем книг, в состоянии РАЗРЕШЕНО и с непустым AccountID
        /// </summary>
        /// <param name="clientID"></param>
        /// <returns></returns>
        List<string> GetClientChargedDocs(string clientID);
    }
}
