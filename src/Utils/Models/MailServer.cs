namespace RfidStation.Utils.Models
{
    /// <summary>
    /// Параметры почтового сервера для рассылки писем (логин служит и адресом отправителя)
    /// </summary>
    public class MailServer
    {
        public string ServerName { get; set; } = "";
        public int Port { get; set; } = 25;
        public string Login { get; set; } = "";
        public string Password { get; set; } = "";
        public bool UseSsl { get; set; }
    }
}
