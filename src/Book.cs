using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RfidStation.Utils.Enums;

namespace RfidStation
{
    /// <summary>
    /// Данные конкретной книги (книжки, журнала, 
    /// </summary>
    public class Book:INotifyPropertyChanged
    {
        /// <summary>
        /// Статус книги
        /// </summary>
        public BookState Status = BookState.None;
        /// <summary>
        /// Позиция размещения книги на полке
        /// </summary>
        public string PlaceKeeping { get; set; } = "";
        /// <summary>
        /// Инвентарный номер книги
        /// </summary>
        public string InvNumber { get; set; } = "";

        private string _bookName;
        private DateTime _dateReturn;
        private bool _isChecked;
        private OperResults _operationResult = OperResults.None;

        /// <summary>
        /// Shared by every Book and created once when the type is first used. The pack URIs need
        /// these images as resources of the RfidStation assembly.
        /// </summary>
        public static readonly ImageSource ImgStatusOk =
            BitmapFrame.Create(new Uri("pack://application:,,,/RfidStation;component/Resources/Images/Ok.png"));
        public static readonly ImageSource ImgStatusError =
            BitmapFrame.Create(
                new Uri("pack://application:,,,/RfidStation;component/Resources/Images/error_red.png"));
        public static readonly ImageSource ImgStatusUnknown =
            BitmapFrame.Create(new Uri("pack://application:,,,/RfidStation;component/Resources/Images/vopros.png"));

        /// <summary>
        /// Уникальный идентификатор метки
        /// </summary>
        public string Uid { get; set; } = "";

        public string Owner { get; set; } = "";

        /// <summary>
        /// Конструктор
        /// </summary>
        public Book()
        {
            // Set through the property so the change notifications fire. ReadedVolume starts at
            // 100.
            OperationResult = OperResults.None;
            ReadedVolume = 100;
        }

        /// <summary>
        /// Наименование книги
        /// </summary>
        public string BookName { get { return _bookName; } set {
            _bookName = value;
            OnPropertyChanged("BookName");
        } }

        /// <summary>
        /// Дата выдачи книги
        /// </summary>
        public DateTime DateOut { get;
            set; }
        /// <summary>
        /// Дата возвращения книги
        /// </summary>
        public DateTime DateReturn { get { return _dateReturn; }
            set
            {
                _dateReturn = value;
                OnPropertyChanged("DateReturn");
            } }

        public string DateOutString
        {
            get { return DateOut.ToString("dd.MM.yyyy"); }
        }
        public string DateReturnString
        {
            get {
                // 1 Jan 1990 marks an unknown return date. Any other value is formatted, including
                // default(DateTime).
                if(DateReturn!=new DateTime(1990,1,1))
                    return DateReturn.ToString("dd.MM.yyyy");
                return "Неизвестно";
            }
        }

        public string BookId { get; set; }
        /// <summary>
        /// Статус заказа (Забронена/Не забронена)
        /// </summary>
        public string OrderStatus { get; set; }
        /// <summary>
        /// Тип книги (Книга/Журнал/...)
        /// </summary>
        public string BookType { get; set; }
        /// <summary>
        /// Сообщение при возврате (для вывода при возврате)
        /// </summary>
        public string DisplayMessage { get; set; }
        /// <summary>
        /// Результат возврата книги в словесном представлении
        /// </summary>
        public string ReturnStatusName
        {
            get
            {
                // On return, CheckOut is the success state. UnknownBook and Load show no text, and
                // every other state reads as Error.
                switch (Status)
                {
                    case BookState.CheckOut:
                        return (string)Application.Current.Resources["Ok"];
                    case BookState.UnknownBook: 
                        return "";
                    case BookState.Load:
                        return "";
                    default: 
                        return (string)Application.Current.Resources["Error"];
                }
            }
        }

        public string TakeStatusName
        {
            get
            {
                // On issue, Available is the success state. Reserved, UnknownBook and Load show no
                // text.
                switch (Status)
                {
                    case BookState.Available: 
                        return (string)Application.Current.Resources["Ok"];
                    case BookState.Reserved:
                    case BookState.UnknownBook: 
                    case BookState.Load:
                        return "";
                    default: return (string)Application.Current.Resources["Error"];
                }
            }
        }

        /// <summary>    
        /// Статус последней проведенной операции словами
        /// </summary>
        public string OperationResultName
        {
            get
            {
                // Any result other than Ok, None included, reads as Error, while ImgOperResult
                // shows no icon for None.
                if (OperationResult != OperResults.Ok)
                    return (string)Application.Current.Resources["Error"];
                return (string)Application.Current.Resources["Ok"];
            }
        }
        /// <summary>
        /// Статус книги при возврате
        /// </summary>
        public ImageSource ImgStatus
        {
            get
            {
                // Load yields no icon, and every state not listed shows the error icon.
                switch (Status)
                {
                    case BookState.CheckOut:
                        return ImgStatusOk;
                    case BookState.UnknownBook:
                        return ImgStatusUnknown;
                    case BookState.Load:
                        return null;
                    default:
                        return ImgStatusError;
                }
            }
        }
        /// <summary>
        /// Статус книги при выдаче (получении)
        /// </summary>
        public ImageSource ImgStatusTake
        {
            get
            {
                switch (Status)
                {
                    case BookState.Available:
                        return ImgStatusOk;
                    case BookState.UnknownBook:
                        return ImgStatusUnknown;
                    case BookState.Load:
                        return null;
                    default:
                        return ImgStatusError;
                }
            }
        }

        /// <summary>
        /// Результат операции в картинке
        /// </summary>
        public ImageSource ImgOperResult
        {
            get
            {
                switch (OperationResult)
                {
                    case OperResults.Error:
                        return ImgStatusError;
                    case OperResults.Ok:
                        return ImgStatusOk;
                    default:
                        return null;
                }
            }
        }
        /// <summary>
        /// Результат последней проведенной операции
        /// </summary>
        public OperResults OperationResult { get { return _operationResult; } 
            // ImgOperResult and OperationResultName are derived from this value, so they are
            // notified here too; otherwise a bound icon or text would keep showing the old result.
            set
            {
                _operationResult = value;
                OnPropertyChanged("OperationResult");
                OnPropertyChanged("ImgOperResult");
                OnPropertyChanged("OperationResultName");
            }
        }
        /// <summary>
        /// Флаг отмечена ли книга для обработки
        /// </summary>
        public bool IsChecked { get { return _isChecked; } set
        {
            _isChecked = value;
            OnPropertyChanged("IsChecked");
        } }

        /// <summary>
        /// Рейтинг книги
        /// </summary>
        public double BookRating { get; set; }
        /// <summary>
        /// Рейтинг книги округленный в целое число
        /// </summary>
        public int AvgRating {
            // Midpoints round away from zero, so 2.5 gives 3 and 3.5 gives 4. The setter stores
            // the whole number back into BookRating.
            get {return (int)Math.Round(BookRating, MidpointRounding.AwayFromZero);}
            set { BookRating = value; }
        }
        /// <summary>
        /// Объем не читанной книги
        /// </summary>
        public int ReadedVolume { get; set; }

        /// <summary>
        /// получить представление книги в строковом виде (для печати на чеке)
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Fields are separated by '†', and the receipt writer joins books with '‡', so no
            // field may contain either character. The last field is "True" or "False". DateReturn
            // is formatted as is, without the 1990 check.
            return string.Format("{0}†{1}†{2}†{3}†{4}", BookId, InvNumber, BookName, DateReturn.ToString("dd.MM.yyyy"), OperationResult == OperResults.Ok);
        }

        /// <summary>
        /// статус в словесном представлении
        /// </summary>
        public int SortTakeStatus //Для сортировки при выдаче книги
        {
            get
            {
                // Sort order for issue: Available and Load first, other states next, UnknownBook
                // last.
                switch (Status)
                {
                    case BookState.Available:
                    case BookState.Load:
                        return 0;
                    case BookState.UnknownBook:
                        return 2;
                    default:
                        return 1;
                }
            }
        }
        /// <summary>
        /// статус (в словесном представлении) для сортировки при приеме книг
        /// </summary>
        public int SortReturnStatus //Для сортировки при возврате книги
        {
            get
            {
                // Sort order for return: CheckOut and Load first, other states next, UnknownBook
                // last.
                switch (Status)
                {
                    case BookState.CheckOut:
                    case BookState.Load:
                        return 0;
                    case BookState.UnknownBook:
                        return 2;
                    default:
                        return 1;
                }
            }
        }

        public int SortOperationStatus //Для сортировки после операции
        {
            get
            {
                // Sort order after an operation: Ok first, Error next, None last.
                switch (OperationResult)
                {
                    case OperResults.Ok:
                        return 0;
                    case OperResults.None:
                        return 2;
                    default:
                        return 1;
                }
            }
        }

        /// <summary>
        /// СобСтвенно свойства
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The callers in this class pass the property name explicitly, so CallerMemberName is not
        /// relied on.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
