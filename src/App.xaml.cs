/*
 * A WPF application class that loads parameters, sounds, book operations, the RFID reader,
 * language dictionaries and a saved take history at startup. It then shows a start check window
 * before the main window opens. Static fields hold state shared across the program: the readers
 * and their lock objects, the current user, tokens, sounds and language dictionaries. A one-minute
 * timer writes the take history back to its file. ApplyStyle merges language and font dictionaries
 * into the application resources, and ChangeWorkMode swaps the page shown in the main window's
 * frame.
 */
using RfidStation.Resources.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml;
using RfidStation.Utils.Rfid;
using SmartShelf;

namespace RfidStation
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static Reader Reader;

        /// <summary>
        /// This may be the same object as Reader; see the startup assignment.
        /// </summary>
        public static Reader CardReader;

        /// <summary>
        /// This timer is started during startup and saves TakesCountHistory every 60 seconds.
        /// </summary>
        private DispatcherTimer tmrSaveTakesCount = new DispatcherTimer();

        public static string TakesCountFileName = "TakesCount.data";

        public static User CurrentUser = new User();

        public static Canvas WaitCanvas = new Canvas();

        public static object ReaderLocker = new object();

        public static object CardReaderLocker = new object();

        public static string FbToken = null;

        public static string VkToken = null;

        public static int DbId = 0;

        public static int RfidId = 0;

        /// <summary>
        /// This list stays null until TakesCountLoad runs.
        /// </summary>
        public static List<TakesInfo> TakesCountHistory { get; set; }

        public App()
        {
            // Raises the per-host limit on concurrent HTTP connections in ServicePointManager, so
            // parallel web requests are not queued.
            ServicePointManager.DefaultConnectionLimit = 1000;
        }

        private void Application_Startup_1(object sender, StartupEventArgs e)
        {
            try
            {
                // Params must load first, because later steps read UseCardReader, IsMini,
                // CardReaderName and CardReaderMode. If any step throws, the remaining steps are
                // skipped, but startup still goes on to the start window.
                Params.LoadValues();
                LoadSounds();
                BookOperations.Init();
                Reader = new Reader(1);
                LoadLangDictionaries();
                TakesCountLoad();
                tmrSaveTakesCount.Tick += tmrSaveTakesCount_Tick;
                tmrSaveTakesCount.Interval = TimeSpan.FromSeconds(60);
                tmrSaveTakesCount.Start();
                // Without a separate card reader, CardReader refers to the same Reader object, so
                // cards and books are read by one device.
                CardReader = Params.UseCardReader ? new Reader(2) : Reader;
                // "Ru" is upper-cased to "RU" inside ApplyStyle, so LoadLangDictionaries must
                // already have run.
                ApplyStyle("Ru", "Normal");
                // This replaces the empty default canvas, and it may become null if LoadCanvas
                // fails.
                WaitCanvas = LoadCanvas(Params.UseCardReader);
            }
            catch (Exception ex)
            {
                // Only one level of inner exception is added, with its stack trace.
                string s = ex.Message;
                if (ex.InnerException != null)
                {
                    s += Environment.NewLine + ex.InnerException.Message + Environment.NewLine + ex.InnerException.StackTrace;
                }
                MessageBox.Show("Ошибка приложения: " + s);
            }

            // Проверка лицензии и оборудования до открытия главного окна; без нее станция закрывается
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Explicit shutdown mode keeps the application alive when this dialog closes. A false
            // or null result from ShowDialog ends the process with exit code 0.
            if (new WindowStart().ShowDialog() != true)
            {
                Environment.Exit(0);
            }
            // Главным окном станет MainWindow из StartupUri, а не закрытое окно проверки
            MainWindow = null;
            // From here on, closing the last window ends the application.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        public static void TakesCountLoad()
        {
            if (TakesCountHistory == null)
            {
                TakesCountHistory = new List<TakesInfo>();
            }

            // Loaded items are appended rather than replacing the list, so a second call
            // duplicates the history.
            TakesCountHistory.AddRange(ExtentionsMethods.Deserialize(TakesCountFileName));
        }

        private void tmrSaveTakesCount_Tick(object sender, EventArgs e)
        {
            try
            {
                // A failed save is ignored, and the next tick tries again.
                ExtentionsMethods.Serialize(TakesCountHistory, TakesCountFileName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the wait picture. Mini mode wins over everything else. Without a card reader,
        /// ApplyCardRfid is used. A card reader named "scancode", in any letter case, gives
        /// ApplyScan. Otherwise InsertCard mode selects InsertCard and any other mode selects
        /// ApplyCardCardreader. Any exception, such as a null CardReaderName or a resource that is
        /// not a Canvas, returns null.
        /// </summary>
        private Canvas LoadCanvas(bool isUseCardReader)
        {
            Canvas rtn = null;
            try
            {
                if (Params.IsMini)
                {
                    rtn = (Canvas)Application.Current.Resources["ApplyCardMini"];
                }
                else if (!isUseCardReader)
                {
                    rtn = (Canvas)Application.Current.Resources["ApplyCardRfid"];
                }
                else if (Params.CardReaderName.ToLower() == "scancode")
                {
                    rtn = (Canvas)Application.Current.Resources["ApplyScan"];
                }
                else
                {
                    rtn = Params.CardReaderMode == Readers.CardReaderModes.InsertCard ? (Canvas)Application.Current.Resources["InsertCard"] : (Canvas)Application.Current.Resources["ApplyCardCardreader"];
                }
            }
            catch
            {
            }
            return rtn;
        }

        public static void ApplyStyle(string lang, string font)
        {
            try
            {
                // An unknown language code throws KeyNotFoundException. The catch then swallows
                // it, and the font is skipped as well. Later merged dictionaries take precedence,
                // so each call overrides earlier ones.
                if (lang != "")
                {
                    Current.Resources.MergedDictionaries.Add(_langResources[lang.ToUpper()]);
                }
                if (font != "")
                {
                    ResourceDictionary fontRd = new ResourceDictionary { Source = new Uri("Resources/Fonts/" + font + ".xaml", UriKind.Relative) };
                    Current.Resources.MergedDictionaries.Add(fontRd);
                }
            }
            catch
            {
            }
        }

        private void Application_DispatcherUnhandledException_1(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string s = e.Exception.Message;
            if (e.Exception.InnerException != null)
            {
                s += "\r\n" + e.Exception.InnerException.Message + "\r\n" + e.Exception.InnerException.StackTrace;
            }
            MessageBox.Show(s);
            // Marking the exception handled keeps the application running after the message.
            e.Handled = true;
        }

        private void LoadSounds()
        {
            // The Sounds folder is looked up next to the executable, and a missing folder leaves
            // Sounds empty.
            string dir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Sounds");
            if (!Directory.Exists(dir))
            {
                return;
            }
            foreach (string fileName in Directory.GetFiles(dir, "*.wav"))
            {
                // The key is the file name without its extension, so "Sounds/beep.wav" becomes
                // "beep". Of two files with the same name in different letter case, the later one
                // replaces the earlier.
                Sounds[Path.GetFileNameWithoutExtension(fileName)] = new SoundPlayer(fileName);
            }
        }

        public static Dictionary<string, SoundPlayer> Sounds = new Dictionary<string, SoundPlayer>();

        /// <summary>
        /// Does nothing when sounds are disabled or the name is unknown. SoundPlayer.Play does not
        /// block the caller.
        /// </summary>
        public static void PlaySound(string soundName)
        {
            if (!(Params.PlaySounds))
            {
                return;
            }
            if (Sounds.ContainsKey(soundName))
            {
                Sounds[soundName].Play();
            }
        }

        public static void ChangeWorkMode(WorkMode mode)
        {
            MainWindow w = Application.Current.MainWindow as MainWindow;
            // During the start check the main window is not a MainWindow, so the call returns
            // without updating Params.WorkMode.
            if (w == null)
            {
                return;
            }
            Params.WorkMode = mode;
            switch (mode)
            {
                // Contactless builds a new page on every call, while Full reuses the shared
                // MainPage. Other modes change Params only.
                case WorkMode.Contactless:
                    w.frame.Content = new Pages.WaitBookContactless(w);
                    break;
                case WorkMode.Full:
                    w.frame.Content = RfidStation.MainWindow.MainPage;
                    break;
            }
        }

        /// <summary>
        /// Keys are the upper-case language codes filled by LoadLangDictionaries.
        /// </summary>
        private static Dictionary<string, ResourceDictionary> _langResources = new Dictionary<string, ResourceDictionary>();

        /// <summary>
        /// Each of the eight codes is first loaded from a loose XAML file in the Langs folder
        /// beside the executable. If that file fails to load, the built-in resource is used
        /// instead, and with no folder at all every code uses the built-in resource.
        /// </summary>
        private void LoadLangDictionaries()
        {
            string dir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Langs");
            if (Directory.Exists(dir))
            {
                string[] langs = { "EN", "CH", "IT", "RU", "DE", "FR", "ES", "CA" };
                foreach (string l in langs)
                {
                    try
                    {
                        using XmlReader x = XmlReader.Create(Path.Combine(dir, l + ".xaml"));
                        _langResources[l] = (ResourceDictionary)XamlReader.Load(x);
                    }
                    catch
                    {
                        _langResources[l] = new ResourceDictionary { Source = new Uri("Resources/Langs/" + l + ".xaml", UriKind.Relative) };
                    }
                }
            }
            else
            {
                string[] langs = { "EN", "CH", "IT", "RU", "DE", "FR", "ES", "CA" };
                foreach (string l in langs)
                {
                    _langResources[l] = new ResourceDictionary { Source = new Uri("Resources/Langs/" + l + ".xaml", UriKind.Relative) };
                }
            }
        }
    }
}
