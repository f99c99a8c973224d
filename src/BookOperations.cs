using BriviRix;
using RfidStation.Utils.SIP2;

namespace RfidStation
{
    /// <summary>
    /// Обращения к АБИС вне потоков работы с книгами: проверка связи и поиск читателя
    /// </summary>
    public static class BookOperations
    {
        /// <summary>
        /// Тип операции; значение пишется в журнал станции как @OperationId
        /// </summary>
        public enum Operations
        {
            Take,
            Return
        }

        public static IDataBase db;
        public static IDataBase db2;

        /// <summary>
        /// Создание подключений так же, как в конструкторе DBWorker; второе - если задан SQL2
        /// </summary>
        public static void Init()
        {
            if (Params.UseSip2)
            {
                db = new SIP(Params.DbIp, Params.DbPort, Params.DbLogin, Params.DbPassword, Params.DbName);
                if (Params.IsUseSecondAbis)
                {
                    db2 = new SIP(Params.DbIp2, Params.DbPort2, Params.DbLogin2, Params.DbPassword2, Params.DbName2);
                }
            }
            else
            {
                db = new Irbis(
                    $"host={Params.DbIp};port={Params.DbPort};user={Params.DbLogin};password={Params.DbPassword};Db={Params.DbName};arm=B;",
                    Params.Dbs, "RDR", "RQST", Params.TakingPlace, Params.UseNewDebtMode, Params.DbLogin,
                    Params.OnlyOneRenew, Params.UseAgeControl);
                if (Params.IsUseSecondAbis)
                {
                    db2 = new Irbis(
                        $"host={Params.DbIp2};port={Params.DbPort2};user={Params.DbLogin2};password={Params.DbPassword2};Db={Params.DbName2};arm=B;",
                        new[] { Params.DbName2 }, "RDR", "RQST", Params.TakingPlace, Params.UseNewDebtMode, Params.DbLogin2,
                        Params.OnlyOneRenew, Params.UseAgeControl);
                }
            }
        }

        public static bool Reconnect(DbType dbType)
        {
            return (dbType == DbType.DbMain ? db : db2).Connect();
        }

        public static bool IsDbOpened(DbType dbType)
        {
            return (dbType == DbType.DbMain ? db : db2).IsConnected;
        }

        /// <summary>
        /// Имя читателя из основной АБИС, а если его там нет - из второй; пустая строка, если читатель не найден
        /// </summary>
        public static string GetUserName(string id, string pin, out bool isPinOk, out string category, out UserDebt debt,
            out string email, out bool hasOverdueBooks, out DbType dbType)
        {
            dbType = DbType.DbMain;
            var user = db.GetClientName(id, out debt, pin);
            if (string.IsNullOrEmpty(user?.readerInfo?.Fio) && Params.IsUseSecondAbis)
            {
                dbType = DbType.DbSecond;
                user = db2.GetClientName(id, out debt, pin);
            }

            isPinOk = user?.IsPinOk ?? false;
            category = user?.Category ?? "";
            email = user?.EMail ?? "";
            hasOverdueBooks = user?.HasOverdueBooks ?? false;
            return user?.readerInfo?.Fio ?? "";
        }

        /// <summary>
        /// Есть ли у читателя задолженность (просроченные книги)
        /// </summary>
        public static bool IsUserHaveDebts(string id)
        {
            GetUserName(id, "", out _, out _, out _, out _, out bool hasOverdueBooks, out _);
            return hasOverdueBooks;
        }

        public static void Disconnect()
        {
            db.Disconnect();
            db2?.Disconnect();
        }
    }
}
