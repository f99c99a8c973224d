/*
 * Keeps the settings shared by stations in static fields, parsed from a key-value dictionary that
 * comes from the database or, when that gives null, from the local file. LoadParams copies the
 * dictionary before parsing, and SaveData writes that copy back, so the file holds what was loaded
 * last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RfidStation.Utils.Models;

namespace RfidStation
{
    /// <summary>
    /// Общие настройки станций из таблицы lib_GlobalConfig (ключ - имя поля). Таблицу станция не пишет:
    /// последние полученные значения хранятся в файле и читаются, если БД недоступна.
    /// </summary>
    public static class GlobalConfig
    {
        private const string FileName = "GlobalConfig.data";

        /// <summary>
        /// Starts empty, so before any load every getter returns its default.
        /// </summary>
        private static Dictionary<string, string> _values = new Dictionary<string, string>();

        public static bool IsSendMails;
        public static MailServer MailServerInfo = new MailServer();
        public static string EmailTemplate = "";
        public static string BooksOnHandsEmailTemplate = "";
        public static string MailSubject = "";
        public static string UserDebtMsg = "";
        /// <summary>
        /// %sum% заменяется суммой долга
        /// </summary>
        public static string UserMaxDebtMsg = "";
        public static int MaxFine;
        public static int OneDayCost;
        public static bool AllowReturnOverdueBooksWithoutPay;

        public static void LoadData(DbWork db)
        {
            // If the file read also fails, null reaches LoadParams and all fields keep their
            // current values.
            LoadParams(db.LoadGlobalConfig() ?? ReadFile());
        }

        public static void LoadParams(Dictionary<string, string> data)
        {
            if (data == null)
            {
                return;
            }

            // Copied so later changes to the caller's dictionary do not change what SaveData
            // writes.
            _values = new Dictionary<string, string>(data);
            IsSendMails = GetBool("IsSendMails");
            MailServerInfo = new MailServer
            {
                ServerName = Get("ServerName"),
                Port = GetInt("Port", 25),
                Login = Get("Login"),
                Password = Get("Password"),
                UseSsl = GetBool("UseSsl")
            };
            EmailTemplate = Get("EmailTemplate");
            BooksOnHandsEmailTemplate = Get("BooksOnHandsEmailTemplate");
            MailSubject = Get("MailSubject");
            UserDebtMsg = Get("UserDebtMsg");
            UserMaxDebtMsg = Get("UserMaxDebtMsg");
            MaxFine = GetInt("MaxFine", 0);
            OneDayCost = GetInt("OneDayCost", 0);
            AllowReturnOverdueBooksWithoutPay = GetBool("AllowReturnOverdueBooksWithoutPay");
        }

        /// <summary>
        /// Сохранение последних значений в файл (строки "ключ=значение", переводы строк как "||")
        /// </summary>
        public static void SaveData()
        {
            try
            {
                // Line breaks become "||" so each value stays on one line, e.g. "a\r\nb" is
                // written as "key=a||b"; write errors are ignored.
                File.WriteAllLines(FileName, _values.Select(v => v.Key + "=" + (v.Value ?? "").Replace("\r\n", "||").Replace("\n", "||")));
            }
            catch
            {
            }
        }

        private static Dictionary<string, string> ReadFile()
        {
            try
            {
                // The key ends at the first '=', so values may hold '='; lines without '=' are
                // skipped, and a repeated key makes ToDictionary throw, so the whole read gives
                // null. Each "||" returns as Environment.NewLine.
                return File.ReadAllLines(FileName).Where(l => l.Contains("="))
                    .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1).Replace("||", Environment.NewLine));
            }
            catch
            {
                return null;
            }
        }

        private static string Get(string key)
        {
            return _values.TryGetValue(key, out var value) && value != null ? value : "";
        }

        private static int GetInt(string key, int def)
        {
            // Empty or non-numeric text gives def, e.g. Port "abc" becomes 25.
            return int.TryParse(Get(key), out var i) ? i : def;
        }

        /// <summary>
        /// "1" или "true" в любом регистре
        /// </summary>
        private static bool GetBool(string key)
        {
            // Trimmed first, so " TRUE " is true; other text such as "yes" is false.
            var value = Get(key).Trim();
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
