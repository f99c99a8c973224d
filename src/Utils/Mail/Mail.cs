/*
 * Builds notification emails from templates and sends them from a background thread. CreateBody
 * fills the user, date and operation placeholders, then repeats the section between the book
 * markers once for each book. The Mail constructor fills the same placeholders in the subject
 * only. MailHolder starts one sender thread when it is constructed; that thread blocks on an
 * AsyncPipe, sends each queued Mail over SMTP and puts failed ones back at the tail of the queue
 * until their retry count runs out.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using RfidStation.Utils.AsyncData;

namespace RfidStation.Utils.Mail
{
    /*
     Спиок шаблонов:
    %date% - Дата выполнения операции
    %operation% - Тип операции
    %username% - Имя пользователя
    Если указать начало шаблона для дочерних темплейтов, он продублируется для каждой выдачи:
    {startBookTemplate}
    {endBookTemplate}
     */

    public class Mail
    {
        /// <summary>
        /// Заголовок письма
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// Шаблон тела письма
        /// </summary>
        public string BodyTemplate { get; set; }
        /// <summary>
        /// Тело письма
        /// </summary>
        public string Body { get; set; }
        /// <summary>
        /// Параметры тела письма
        /// </summary>
        public Dictionary<string, string> Params { get; set; }
        /// <summary>
        /// Получатель
        /// </summary>
        public string To { get; set; }

        public static String CreateBody(string template, List<Book> books, User user, string operation)
        {
            // Top-level placeholders are replaced first, so a %username% inside the book section
            // is already filled in before that section is cut out and repeated.
            string body = template.Replace("%username%", user.UserName).Replace("%date%", DateTime.Now.ToShortDateString()).Replace("%operation%", operation);

            // Only the first start marker and the first end marker set the positions, but the
            // Replace below strips every copy of both.
            int startChildIndex = body.IndexOf("{startBookTemplate}", StringComparison.InvariantCulture);
            if (startChildIndex >= 0)
            {
                int stopChildIndex = body.IndexOf("{endBookTemplate}", StringComparison.InvariantCulture);
                if (stopChildIndex <= startChildIndex)
                {
                    // An end marker before the start is removed too, which moves the start left.
                    if (stopChildIndex >= 0)
                        startChildIndex -= "{endBookTemplate}".Length;
                    stopChildIndex = body.Length;
                }

                body = body.Replace("{startBookTemplate}", "").Replace("{endBookTemplate}", "");
                // The end index was measured with the start marker still in place, so the marker's
                // 19 characters are taken off. Example: "A{startBookTemplate}X{endBookTemplate}B"
                // gives start 1 and stop 21. After stripping, the body is "AXB", stop becomes 2
                // and the section is "X". With no end marker, Math.Min keeps a stop set to the old
                // length inside the shorter body.
                stopChildIndex = Math.Min(stopChildIndex - "{startBookTemplate}".Length, body.Length);

                string subTemplate = body.Substring(startChildIndex, stopChildIndex - startChildIndex);
                // The section is cut out, and each filled copy is inserted at the running start
                // index, so books keep list order. With two books, "AB" becomes "A", copy one,
                // copy two, "B"; with no books the section simply disappears.
                body = body.Remove(startChildIndex, stopChildIndex - startChildIndex);
                foreach (Book b in books)
                {
                    // For the first compared operation literal the return date is left blank, and
                    // for the second the order status is; both comparisons ignore case.
                    var subBody = subTemplate.Replace("%bookname%", b.BookName).Replace("%returndate%", string.Equals(operation, "Возврат", StringComparison.InvariantCultureIgnoreCase) ? "" : b.DateReturn.ToShortDateString()).Replace("%invnumber%", b.InvNumber).Replace("%orderstate%", string.Equals(operation, "Заказ", StringComparison.InvariantCultureIgnoreCase) ? "" : b.OrderStatus);
                    body = body.Insert(startChildIndex, subBody);
                    startChildIndex += subBody.Length;
                }
            }
            return body;
        }

        /// <summary>
        /// Only the subject gets placeholder substitution; the body is stored as given, and
        /// BodyTemplate and Params stay unset.
        /// </summary>
        public Mail(string subject, string body, string to, string operation, string username)
        {
            Subject = subject.Replace("%username%", username).Replace("%date%", DateTime.Now.ToShortDateString()).Replace("%operation%", operation);
            Body = body;
            To = to;
        }
    }

    /// <summary>
    /// Асинхронная рассылка писем
    /// </summary>
    public class MailHolder
    {
        /// <summary>
        /// Shared between Add callers and the sender thread; its Push ignores null mails and sets
        /// no length limit.
        /// </summary>
        readonly AsyncPipe<Mail> _mailsToSend;
        readonly Thread _threadSender;

        readonly string _smtpServer;
        readonly string _smtpLogin;
        readonly string _smtpPass;
        readonly int _smtpPort;
        readonly bool _isEnableSsl;

        public bool IsStarted { get; set; }

        /// <summary>
        /// Keyed by reference, since Mail does not override equality; only the sender thread
        /// touches it.
        /// </summary>
        readonly Dictionary<Mail, int> _countTrys = new Dictionary<Mail, int>();

        public MailHolder(RfidStation.Utils.Models.MailServer mailServer)
        {
            _isEnableSsl = mailServer.UseSsl;
            _smtpServer = mailServer.ServerName;
            _smtpLogin = mailServer.Login;
            _smtpPass = mailServer.Password;
            _smtpPort = mailServer.Port;
            _mailsToSend = new AsyncPipe<Mail>();
            _threadSender = new Thread(Work) { IsBackground = true };
            Start();
        }

        public void Start()
        {
            try
            {
                // Any exception from Thread.Start, including the one a second call raises, is
                // caught and leaves IsStarted false.
                _threadSender.Start();
                IsStarted = true;
            }
            catch
            {
                IsStarted = false;
            }
        }

        public void Add(Mail mail)
        {
            _mailsToSend.Push(mail);
        }

        public void Add(IEnumerable<Mail> mails)
        {
            foreach (Mail mail in mails)
                _mailsToSend.Push(mail);
        }

        bool SendMail(Mail mail)
        {
            if (mail == null)
            {
                return false;
            }
            try
            {
                using System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient(_smtpServer, _smtpPort);
                // A new client is created and disposed for every attempt; the login also serves as
                // the sender address below.
                client.Credentials = new NetworkCredential(_smtpLogin, _smtpPass);
                client.EnableSsl = _isEnableSsl;
                
                using MailMessage message = new MailMessage
                {
                    From = new MailAddress(_smtpLogin),
                    Subject = mail.Subject,
                    Body = mail.Body,
                    IsBodyHtml = true,
                    SubjectEncoding = Encoding.UTF8,
                    BodyEncoding = Encoding.UTF8
                };
                // A malformed recipient address throws here and ends up reported as a failed
                // attempt, like any send error.
                message.To.Add(mail.To);
                
                client.Send(message);
                return true;
            }
            catch
            {
                return false;
            }
        }

        void Work()
        {
            // The pipe's enumerator blocks until a mail arrives and never reports an end, so this
            // loop runs for the lifetime of the thread.
            foreach (Mail mail in _mailsToSend)
            {
                try
                {
                    if (!SendMail(mail))
                    {
                        try
                        {
                            if(!_countTrys.ContainsKey(mail))
                                _countTrys[mail] = 0;
                            _countTrys[mail]++;
                            // A mail is requeued after failures one through five and dropped on
                            // the sixth, so it gets at most six attempts; a requeued mail goes
                            // behind anything already waiting.
                            if (_countTrys[mail] <= 5)
                            {
                                _mailsToSend.Push(mail);
                            }
                            else
                            {
                                _countTrys.Remove(mail);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
