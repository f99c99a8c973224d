/*
 * Holds the station's settings as static fields and loads them from two INI files. LoadValues
 * first calls LoadConfigValues, which reads config.ini into the card-reader, loan-period, printer,
 * URL, date and color fields. It then reads options.ini into the database, mode, scanner, shelf,
 * second-database and receipt fields. GetConfigToDbSave turns every key LoadConfigValues reads
 * back into section/key/value Config entries, so the two must be kept in step. PrinterCheck
 * supplies the printer mode enum stored in these settings and reports the state of the default
 * print queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media;
using RfidStation.Resources.Enums;
using RfidStation.Utils;
using RfidStation.Utils.Enums;
using Readers = RfidStation.Readers;

namespace RfidStation
{
    /// <summary>
    /// Every member is static and shared by the whole process. Fields keep their type defaults
    /// (false, 0, null) until a load method runs, except the three debt and renew flags, which
    /// start as true.
    /// </summary>
    static class Params
    {
        /// <summary>
        /// Holds only the first comma-separated entry of the [SQL] DBName key, so "A,B" gives "A".
        /// That entry is also the fallback for Dbs.
        /// </summary>
        public static string DbName;
        public static string DbIp;
        public static int DbPort;
        public static string DbLogin;
        public static string DbPassword;
        public static string DbReaders;
        public static string DbRequests;
        public static string Cp;
        public static bool IgnoreCheckSum;
        /// <summary>
        /// Comma-split list from the [SQL] Dbs key, with DbName passed as the fallback value.
        /// Unlike ISILs, empty entries are kept.
        /// </summary>
        public static string[] Dbs;
        public static string[] ISILs;
        public static bool IsEasIgnore;
        public static string CardReaderName;
        /// <summary>
        /// Parsed with Enum.TryParse, so either a number or a member name is accepted. It falls
        /// back to ApplyCard when neither parses.
        /// </summary>
        public static Readers.CardReaderModes CardReaderMode;
        public static int DateReturnCount;
        /// <summary>
        /// Falls back to DateReturnCount when its own key does not parse as an integer.
        /// </summary>
        public static int DateRenewCount;
        public static int CardExpired;
        public static string IdDataSource;
        public static bool AllowRating;
        public static bool AllowShare;
        public static bool UseUtf8;
        public static string RssUrl;
        public static bool UseReturnMode;
        public static bool UseTakeMode;
        public static string Sn;
        public static bool UseSip2;
        public static PrinterCheck.PrinterMode PrinterMode;
        public static double ReceiptWidth;
        public static bool UseCardReader;
        public static bool AllowBacklight;
        public static bool UseIE;
        public static string AllowDomain;
        public static bool UsePinCode;
        public static string[] Langs;
        public static bool UseOrders;
        public static bool UseRecommends;
        public static bool UseRenew;
        public static bool UseDebtMode;
        public static bool UseUnivercityFormat;
        public static bool ShowSites;
        public static string UnivercitySite;
        public static string LibrarySite;
        public static bool AllowReturnForeignBooks;
        public static string AllowedPlaces;
        /// <summary>
        /// Encoding named by the [Main] Encoding key, and UTF-8 when that name is unknown.
        /// </summary>
        public static Encoding Enc;
        public static bool UseNewDebtMode;
        public static string TakingPlace;
        public static bool ShowLog;
        public static bool UseGlobalConfig;
        public static string UserCardSqlConnectionString;
        public static string GetUserIdCmd;
        public static bool OnlyOneRenew;
        public static bool UseAgeControl;
        public static int ReadInterval;
        public static bool ShowTelriRiaSite;
        public static string NewsUrl;
        public static int NewsOnTimeout;
        public static bool ReadSnIfNotDm;
        public static bool InverseUserCode;
        public static bool IsCampus;
        public static string InteractiveUrl;
        /// <summary>
        /// Set only when the [Dates] value parses as a date, otherwise left as it was. DateReturn2
        /// follows the same rule.
        /// </summary>
        public static DateTime? DateReturn1;
        public static DateTime? DateReturn2;
        public static bool AllowReturnWithoutCard;
        public static bool CheckDbConnection;
        public static bool WorkIfNotAbisConnection;
        public static bool UseCardScanner;
        public static bool SpecDmMode;
        public static bool TwoCardReaders;
        public static bool ReadCardsByScanerAndRfid;
        public static bool PlaySounds;
        public static bool GetEasFromSip;
        public static System.Windows.Media.Color BtnColor;
        public static System.Windows.Media.Color BackgroundStartColor;
        public static System.Windows.Media.Color BackgroundEndColor;
        public static System.Windows.Media.Color BtnPressedColor;
        public static System.Windows.Media.Color FontColor;
        public static string BarcodeScannerComPort;
        public static string CardScannerComPort;
        public static bool IsMini;
        public static bool RfidAndComScannerCard;
        public static string DbName2;
        public static string DbIp2;
        public static int DbPort2;
        public static string DbLogin2;
        public static string DbPassword2;
        public static string Cp2;
        public static bool UseShelf;
        public static bool UseShelfAfi;
        public static bool ShelfReadDm;
        /// <summary>
        /// Parsed as hexadecimal, so "1A" gives 26. Text that is not hex, or that overflows a byte
        /// such as "100" (256), gives 7.
        /// </summary>
        public static byte ShelfAfiValue;
        public static int MinutesToResetTakesCounter;
        public static string ShelfIp;
        public static int ShelfPort;
        /// <summary>
        /// Twelve entries for the keys Ant1 to Ant12, each stored as 1 only when the value is
        /// exactly the integer 1, otherwise 0.
        /// </summary>
        public static int[] ShelfAnts;
        public static string ShelfSn;
        public static bool ReceiptSign;
        public static bool ShortUhfReaderCard;
        public static string[] BookOnHandsPlaces;
        public static bool UpdateReaderPower;
        public static Languages StartLang;
        public static WorkMode WorkMode;
        public static string[] AccessCards;
        /// <summary>
        /// These three are overwritten by LoadValues when it reaches their keys. Until then they
        /// read as true.
        /// </summary>
        public static bool AllowRenewOverdueBooks = true;
        public static bool AllowTakeIfDebts = true;
        public static bool AllowReturnIfDebts = true;



        /// <summary>
        /// True only when both the connection string and the command text are non-empty. A
        /// non-empty value in just one of them is not enough.
        /// </summary>
        public static bool NeedUserCardUpdate { get { return !string.IsNullOrEmpty(UserCardSqlConnectionString) && !string.IsNullOrEmpty(GetUserIdCmd); } }
        public static bool IsUseSecondAbis
        {
            // A second database is considered in use as soon as [SQL2] IP holds any non-blank
            // text. The other SQL2 fields are not checked.
            get { return !string.IsNullOrWhiteSpace(DbIp2); }
        }

        /// <summary>
        /// Loads every setting: config.ini values first, then options.ini. Each value is parsed
        /// with a fallback so that a missing or malformed key yields a default, and the whole body
        /// is wrapped in a catch that swallows any exception.
        /// </summary>
        internal static void LoadValues()
        {
            try
            {
                // Runs first, so the config.ini fields are filled before the options.ini fields.
                LoadConfigValues();
                var iniFile = new IniFile("options.ini");
                var printTemplate = iniFile.Read("PostTemplate", "Main").Replace("||", Environment.NewLine);
                DbName = iniFile.Read("DBName", "SQL").Split(',')[0];
                DbIp = iniFile.Read("IP", "SQL");
                var i = 0;
                // The port falls back to 6001 both when the key is missing and when its text is
                // not an integer, for example "60O1".
                DbPort = int.TryParse(iniFile.Read("Port", "SQL", "6001"), out i) ? i : 6001;
                DbLogin = iniFile.Read("LOGIN", "SQL");
                DbPassword = iniFile.Read("PASSWORD", "SQL");
                DbReaders = iniFile.Read("DbReaders", "SQL", "RDR");
                DbRequests = iniFile.Read("DbRequests", "SQL", "RQST");
                // DbName is already reduced to its first entry here, so a missing Dbs key yields a
                // one-element array.
                Dbs = iniFile.Read("Dbs", "SQL", DbName).Split(',');
                // Blank and whitespace-only entries are dropped, so "A,,B" gives two ISILs.
                ISILs = iniFile.Read("ISILs", "SQL").Split(',').Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                Cp = iniFile.Read("Cp", "SQL");
                // Flags read this way are true only for the exact text "1". Values such as "true"
                // or "yes" give false.
                IgnoreCheckSum = iniFile.Read("IgnoreCheckSum", "SQL", "0") == "1";
                CardReaderName = iniFile.Read("CardReaderName", "Main", "OMNIKEY CardMan 5x21-CL 0");
                IdDataSource = iniFile.Read("SQLDataSource", "SQL");
                UseUtf8 = iniFile.Read("UseUtf8", "Main") == "1";
                UseReturnMode = iniFile.Read("UseReturnMode", "Main", "0") == "1";
                // Unlike most flags here, this one defaults to "1", so take mode is on when the
                // key is absent.
                UseTakeMode = iniFile.Read("UseTakeMode", "Main", "1") == "1";
                UseSip2 = iniFile.Read("UseSIP2", "Main", "0") == "1";
                AllowRating = iniFile.Read("AllowRating", "Main", "0") == "1";
                AllowShare = iniFile.Read("AllowShare", "Main", "0") == "1";
                AllowBacklight = iniFile.Read("AllowBacklight", "Main", "0") == "1";
                var d = 0.0;
                // Parsed with the invariant culture and only a decimal point allowed, so "5.2"
                // gives 5.2. A comma decimal such as "4,85" or a signed value such as "-3" fails
                // and gives 4.85.
                ReceiptWidth =
                    double.TryParse(iniFile.Read("ReceiptWidth", "Main", "4.85"), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 4.85;
                // Parsed as an integer that must equal 1. "2" gives false, while non-numeric text
                // falls back to 1 and gives true.
                UseIE = (int.TryParse(iniFile.Read("UseIE", "Main", "1"), out i) ? i : 1) == 1;
                UsePinCode = iniFile.Read("UsePinCode", "Main", "0") == "1";
                // Empty items are removed, so ",," yields an empty array, which the check below
                // replaces with Ru alone.
                Langs = iniFile.Read("Langs", "Main", "Ru,En,De,Fr,Ch").Split(new[] {","},
                    StringSplitOptions.RemoveEmptyEntries);
                if (Langs.Count() == 0)
                {
                    Langs = new[] {"Ru"};
                }
                UseOrders = (int.TryParse(iniFile.Read("UseOrders", "Main", "1"), out i) ? i : 1) == 1;
                // Enabled only by the literal value "recommends", not by "1".
                UseRecommends = iniFile.Read("UseRecommends", "Main") == "recommends";
                UseRenew = (int.TryParse(iniFile.Read("UseRenew", "Main", "1"), out i) ? i : 1)==1;
                UseDebtMode = iniFile.Read("UseDebtMode", "Main", "0") == "1";
                UseUnivercityFormat = iniFile.Read("UseUnivercityFormat", "Main", "0") == "1";
                ShowSites = iniFile.Read("ShowSites", "Main", "0") == "1";
                UnivercitySite = iniFile.Read("UnivercitySite", "Main");
                LibrarySite = iniFile.Read("LibrarySite", "Main");
                AllowReturnForeignBooks = iniFile.Read("AllowReturnForeignBooks", "Main", "1") == "1";
                AllowedPlaces = iniFile.Read("AllowedPlaces", "Main");
                bool b;
                // bool.TryParse accepts "true" or "false" in any letter case. "1" or "0" fails to
                // parse and the stated default is used instead; the following flags behave the
                // same way.
                UseNewDebtMode = bool.TryParse(iniFile.Read("UseNewDebtMode", "Main", "false"), out b) ? b : false;
                
                OnlyOneRenew = bool.TryParse(iniFile.Read("OnlyOneRenew", "Main", "false"), out b) ? b : false;
                UseAgeControl = bool.TryParse(iniFile.Read("UseAgeControl", "Main", "false"), out b) ? b : false;
                AllowReturnWithoutCard = bool.TryParse(iniFile.Read("AllowReturnWithoutCard", "Main", "true"), out b) ? b : true;
                CheckDbConnection = bool.TryParse(iniFile.Read("CheckDbConnection", "Main", "true"), out b) ? b : true;
                WorkIfNotAbisConnection = bool.TryParse(iniFile.Read("WorkIfNotAbisConnection", "Main", "false"), out b) ? b : false;
                UseCardScanner = bool.TryParse(iniFile.Read("UseCardScanner", "Main", "false"), out b) ? b : false;
                // Read from the ShowIdSite key, not a key matching the field name.
                ShowTelriRiaSite = bool.TryParse(iniFile.Read("ShowIdSite", "Main", "false"), out b) ? b : false;
                TakingPlace = iniFile.Read("TakingPlace", "Main");
                // The empty default means the log stays hidden unless the value is exactly "1".
                ShowLog = iniFile.Read("ShowLog", "Main", "") == "1";
                UseGlobalConfig = iniFile.Read("UseGlobalConfig", "Main", "0") == "1";
                // Replaces the field's initial true. The default "1" keeps it true when the key is
                // absent.
                AllowRenewOverdueBooks = iniFile.Read("AllowRenewOverdueBooks", "Main", "1") == "1";
                InverseUserCode = iniFile.Read("InverseUserCode", "Main", "0") == "1";
                IsCampus = iniFile.Read("IsCampus", "Main", "0") == "1";

                // Both COM ports default to null, not to an empty string, when the keys are
                // absent.
                BarcodeScannerComPort = iniFile.Read("ComPort", "BarcodeScanner", null);
                CardScannerComPort = iniFile.Read("CardComPort", "BarcodeScanner", null);
                InteractiveUrl = iniFile.Read("InteractiveUrl", "Fin");
                AllowTakeIfDebts = iniFile.Read("AllowTakeIfDebts", "Main", "1") == "1";
                AllowReturnIfDebts = iniFile.Read("AllowReturnIfDebts", "Main", "1") == "1";
                // Compared case-sensitively with "true", so "True" or "1" leave this mode off.
                SpecDmMode = iniFile.Read("SpecDmMode", "Main", "false") == "true";
                TwoCardReaders = iniFile.Read("TwoCardReaders", "Main", "0") == "1";
                ReadCardsByScanerAndRfid = iniFile.Read("ReadCardsByScanerAndRfid", "Main", "0") == "1";
                PlaySounds = iniFile.Read("PlaySounds", "Main", "0") == "1";
                IsMini = iniFile.Read("IsMini", "Main", "0") == "1";
                RfidAndComScannerCard = iniFile.Read("RfidAndComScannerCard", "Main", "0") == "1";
                NewsUrl = iniFile.Read("NewsUrl", "Fin");
                NewsOnTimeout = int.TryParse(iniFile.Read("NewsOnTimeout", "Fin", "300"), out i) ? i : 300;
                ReadSnIfNotDm = iniFile.Read("ReadSnIfNotDm", "Main")=="1";
                GetEasFromSip = iniFile.Read("GetEasFromSip", "Main") == "1";
                Languages l;
                // The two-argument Enum.TryParse is case-sensitive, so "ru" fails and Ru is used.
                // A numeric string parses even when it matches no named member.
                StartLang = Enum.TryParse(iniFile.Read("StartLang", "Main", "Ru"), out l)?l:Languages.Ru;

                UseShelf = iniFile.Read("UseShelf", "Shelf") == "1";
                UseShelfAfi = iniFile.Read("UseAfi", "Shelf") == "1";
                ShelfReadDm = iniFile.Read("ReadDm", "Shelf") == "1";
                try
                {
                    // Convert.ToByte with base 16 reads the value as hex. A FormatException or
                    // OverflowException falls through to 7.
                    ShelfAfiValue = Convert.ToByte(iniFile.Read("AfiValue", "Shelf", "7"), 16);
                }
                catch
                {
                    ShelfAfiValue = 7;
                }
                MinutesToResetTakesCounter = int.TryParse(iniFile.Read("MinutesToResetTakesCounter", "Shelf", "100"), out i) ? i : 100;
                ShelfIp = iniFile.Read("IP", "Shelf");
                // Port 0 stands for an absent or non-numeric value.
                ShelfPort = int.TryParse(iniFile.Read("Port", "Shelf", "0"), out i) ? i : 0;
                ShelfAnts = new int[12];
                for (var ant = 0; ant < 12; ant++)
                {
                    // For example Ant3=1 sets index 2 to 1, and Ant3=2 or Ant3=on sets it to 0.
                    ShelfAnts[ant] = int.TryParse(iniFile.Read("Ant" + (ant + 1), "Shelf", "0"), out i) ? i == 1 ? 1 : 0 : 0;
                }

                // The second database's settings mirror the [SQL] ones from the [SQL2] section,
                // including keeping only the first DBName entry and the 6001 port fallback.
                DbName2 = iniFile.Read("DBName", "SQL2").Split(',')[0];
                DbIp2 = iniFile.Read("IP", "SQL2");
                DbPort2 = int.TryParse(iniFile.Read("Port", "SQL2", "6001"), out i) ? i : 6001;
                DbLogin2 = iniFile.Read("LOGIN", "SQL2");
                DbPassword2 = iniFile.Read("PASSWORD", "SQL2");
                Cp2 = iniFile.Read("Cp", "SQL2");

                // Any non-blank text enables this, including "0".
                UpdateReaderPower = !string.IsNullOrWhiteSpace(iniFile.Read("UpdateReaderPower", "Main"));


                ReceiptSign = (iniFile.Read("ReceiptSign", "Receipt") == "1");
                ShortUhfReaderCard = (iniFile.Read("ShortUhfReaderCard", "Receipt") == "1");


                // Comma-separated with empty entries removed, so an empty value gives an empty
                // array.
                BookOnHandsPlaces = iniFile.Read("BookOnHandsPlaces", "Main").Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
                // Parsed ignoring case, so "full" and "Full" both match. Anything else falls back
                // to Full.
                if (!Enum.TryParse(iniFile.Read("WorkMode", "Main", "Full"), true, out WorkMode))
                {
                    WorkMode=WorkMode.Full;
                }

                // Split on semicolons, not commas, with empty entries removed.
                AccessCards = iniFile.Read("AccessCards", "Main").Split(new[] {";"},
                    StringSplitOptions.RemoveEmptyEntries);

                var encString = iniFile.Read("Encoding", "Main", "utf-8");
                try
                {
                    // Encoding.GetEncoding throws for unknown names, and the catch replaces the
                    // result with UTF-8.
                    Enc = Encoding.GetEncoding(encString);
                }
                catch
                {
                    Enc = Encoding.UTF8;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads only the keys that GetConfigToDbSave writes back. It is public and can run alone.
        /// Every parse has a fallback, and an outer catch swallows any remaining exception.
        /// </summary>
        public static void LoadConfigValues()
        {
            var iniFile = new IniFile("config.ini");

            try
            {
                int i;
                // EAS ignoring is on only when the value parses as the integer 1.
                IsEasIgnore = (int.TryParse(iniFile.Read("EASIgnore", "Main", "0"), out i) ? i : 0) == 1;
                // The default "1" is parsed as the numeric enum value. Failure assigns ApplyCard.
                if (!Enum.TryParse(iniFile.Read("CardReaderMode", "Main", "1"), out CardReaderMode))
                {
                    CardReaderMode = Readers.CardReaderModes.ApplyCard;
                }
                DateReturnCount = int.TryParse(iniFile.Read("DateReturnCount", "Main", "14"), out i) ? i : 14;
                // Must follow DateReturnCount. Its empty default never parses, so an absent key
                // makes the renew period equal the return period; for example DateReturnCount=21
                // with no DateRenewCount gives 21.
                DateRenewCount = int.TryParse(iniFile.Read("DateRenewCount", "Main", ""), out i) ? i : DateReturnCount;
                CardExpired = int.TryParse(iniFile.Read("CardExpired", "Main", "30"), out i) ? i : 30;
                // The default "2" parses to UserChoise, the same value used when the text is not a
                // valid member.
                if (!Enum.TryParse(iniFile.Read("PrinterMode", "Main", "2"), out PrinterMode))
                {
                        PrinterMode = PrinterCheck.PrinterMode.UserChoise;
                }
                UseCardReader = iniFile.Read("UseCardReader", "Main", "1") == "1";

                ReadInterval = int.TryParse(iniFile.Read("ReadInterval", "Main", "1000"), out i) ? i : 1000;
                // Both values default to empty, which keeps NeedUserCardUpdate false unless both
                // keys are set.
                UserCardSqlConnectionString = iniFile.Read("UserCardSqlConnection", "SQL", "");
                GetUserIdCmd = iniFile.Read("GetUserIdCmd", "SQL", "");

                RssUrl = iniFile.Read("RssUrl", "Main");
                AllowDomain = iniFile.Read("AllowDomain", "Main", "");
                DateTime d;
                // DateTime.TryParse uses the current culture, the same culture ToShortDateString
                // uses when these dates are saved.
                if (DateTime.TryParse(iniFile.Read("DateReturn1", "Dates", ""), out d))
                {
                    DateReturn1 = d;
                }
                DateTime d1;
                if (DateTime.TryParse(iniFile.Read("DateReturn2", "Dates", ""), out d1))
                {
                    DateReturn2 = d1;
                }
                // All five colors share one try block. A single unparseable value, for example
                // FontColor=Whte, sends every color to its default, including ones that parsed.
                try
                {
                    BtnColor =
                        (System.Windows.Media.Color)
                            System.Windows.Media.ColorConverter.ConvertFromString(iniFile.Read("BtnColor", "Colors",
                                "#FF00A6D6"));
                    BtnPressedColor =
                        (System.Windows.Media.Color)
                            System.Windows.Media.ColorConverter.ConvertFromString(iniFile.Read("BtnPressedColor", "Colors",
                                "#C8007EB8"));
                    BackgroundStartColor =
                        (System.Windows.Media.Color)
                            System.Windows.Media.ColorConverter.ConvertFromString(iniFile.Read("BackgroundStartColor", "Colors",
                                "#FF008AB0"));
                    BackgroundEndColor =
                        (System.Windows.Media.Color)
                            System.Windows.Media.ColorConverter.ConvertFromString(iniFile.Read("BackgroundEndColor", "Colors",
                                "#FF034391"));
                    FontColor =
                        (System.Windows.Media.Color)
                            System.Windows.Media.ColorConverter.ConvertFromString(iniFile.Read("FontColor", "Colors",
                                "White"));
                }
                catch
                {
                    BtnColor =
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF00A6D6");
                    BtnPressedColor =
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#C8007EB8");
                    BackgroundStartColor =
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF008AB0");
                    BackgroundEndColor =
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF034391");
                    FontColor =
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("White");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the list of settings to save, using the sections and keys LoadConfigValues reads.
        /// Flags are written as 1 or 0 and enums as integers, so they parse back the same way on
        /// load.
        /// </summary>
        public static List<Config> GetConfigToDbSave()
        {
            var ret = new List<Config>();
            ret.Add(new Config("Main", "EASIgnore", (IsEasIgnore ? 1 : 0).ToString()));
            ret.Add(new Config("Main", "CardReaderMode", ((int)CardReaderMode).ToString()));
            ret.Add(new Config("Main", "DateReturnCount", DateReturnCount.ToString()));
            ret.Add(new Config("Main", "DateRenewCount", DateRenewCount.ToString()));            
            ret.Add(new Config("Main", "CardExpired", CardExpired.ToString()));
            ret.Add(new Config("Main", "PrinterMode", ((int)PrinterMode).ToString()));
            ret.Add(new Config("Main", "UseCardReader", (UseCardReader ? 1 : 0).ToString()));
            ret.Add(new Config("Main", "ReadInterval", ReadInterval.ToString()));
            // The two SQL entries are added only when non-empty, matching their empty-string
            // defaults on load.
            if (!String.IsNullOrEmpty(UserCardSqlConnectionString))
            {
                ret.Add(new Config("SQL", "UserCardSqlConnection", UserCardSqlConnectionString));                
            }
            if (!String.IsNullOrEmpty(GetUserIdCmd))
            {
                ret.Add(new Config("SQL", "GetUserIdCmd", GetUserIdCmd));   
            }
            ret.Add(new Config("Main", "RssUrl", RssUrl));
            ret.Add(new Config("Main", "AllowDomain", AllowDomain));
            // Dates are written only when set, so a null date adds no entry.
            if (DateReturn1 != null)
            {
                ret.Add(new Config("Dates", "DateReturn1", DateReturn1.Value.ToShortDateString()));
            }
            if (DateReturn2 != null)
            {
                ret.Add(new Config("Dates", "DateReturn2", DateReturn2.Value.ToShortDateString()));
            }
            // Color.ToString produces a #AARRGGBB string that ColorConverter can read back on
            // load.
            ret.Add(new Config("Colors", "BtnColor", BtnColor.ToString()));
            ret.Add(new Config("Colors", "BtnPressedColor", BtnPressedColor.ToString()));
            ret.Add(new Config("Colors", "BackgroundStartColor", BackgroundStartColor.ToString()));
            ret.Add(new Config("Colors", "BackgroundEndColor", BackgroundEndColor.ToString()));
            ret.Add(new Config("Colors", "FontColor", FontColor.ToString()));
            return ret;
        }
    }

    /// <summary>
    /// Defines the printer mode setting and checks the default print queue before printing.
    /// </summary>
    class PrinterCheck
    {
        /// <summary>
        /// Tested against the queue's QueueAttributes bits. Any overlap is reported as PowerOff.
        /// </summary>
        const int PoweroffFlag = 0x400;
        /// <summary>
        /// The Description attributes give each state a text label. Error's label is empty.
        /// </summary>
        public enum PrinterState
        {
            [System.ComponentModel.Description("Ok")]
            Ok = 0,
            [System.ComponentModel.Description("PowerOff")]
            PowerOff = 1,
            [System.ComponentModel.Description("OutOfPaper")]
            OutOfPaper = 2,
            [System.ComponentModel.Description("")]
            Error = 3
        }
        /// <summary>
        /// Stored as its integer value by GetConfigToDbSave and parsed back by LoadConfigValues, so
        /// the numbers must stay as they are.
        /// </summary>
        public enum PrinterMode
        {
            No = 0,
            Yes = 1,
            UserChoise = 2
        }
        /// <summary>
        /// Opens the default queue on every read, so each call reflects the current printer state.
        /// The queue is disposed when the getter returns.
        /// </summary>
        public static PrinterState Status
        {
            get
            {
                using var defaultPrintQueue =
                    System.Printing.LocalPrintServer.GetDefaultPrintQueue();
                // Refresh reloads the queue's properties before its attributes and status are
                // read.
                defaultPrintQueue.Refresh();
                if ((defaultPrintQueue.QueueAttributes &
                    (System.Printing.PrintQueueAttributes)PoweroffFlag) != 0)
                {
                    return PrinterState.PowerOff;
                }

                var status = defaultPrintQueue.QueueStatus;
                // A status with no flags set counts as Ok.
                if (status == System.Printing.PrintQueueStatus.None)
                {
                    return PrinterState.Ok;
                }
                // PaperOut takes precedence over any other flags set at the same time.
                if ((status & System.Printing.PrintQueueStatus.PaperOut) == System.Printing.PrintQueueStatus.PaperOut)
                {
                    return PrinterState.OutOfPaper;
                }
                if (!(status != System.Printing.PrintQueueStatus.PaperProblem))
                {
                    return PrinterState.Ok;
                }
                // Any other set of status flags maps to Error.
                return PrinterState.Error;
            }
        }
    }
}
