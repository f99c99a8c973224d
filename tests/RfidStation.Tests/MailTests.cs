/*
 * Checks that mail bodies and subjects are built by replacing placeholders, with the part between
 * {startBookTemplate} and {endBookTemplate} written once for each book, in list order.
 */
using System;
using System.Collections.Generic;
using RfidStation.Utils.Mail;
using Xunit;

namespace RfidStation.Tests
{
    public class MailTests
    {
        /// <summary>
        /// Shared by every assert below; no test changes it.
        /// </summary>
        private static readonly List<Book> Books = new List<Book>
        {
            new Book { BookName = "A", InvNumber = "1", DateReturn = new DateTime(2030, 1, 2), OrderStatus = "wait" },
            new Book { BookName = "B", InvNumber = "2", DateReturn = new DateTime(2030, 1, 3), OrderStatus = "wait" }
        };

        [Fact]
        public void NoticeRepeatsTheBookSectionPerBookInOrder()
        {
            var user = new User { UserName = "Ivanov" };
            // The "Выдача" expectation has %returndate% filled in, while the "Возврат" expectation
            // below has it empty. Dates go through ToShortDateString, so the expected text follows
            // the current culture.
            const string template = "%username%, %operation%:{startBookTemplate}[%bookname% %invnumber% %returndate%]{endBookTemplate}.";

            Assert.Equal("Ivanov, Выдача:[A 1 " + new DateTime(2030, 1, 2).ToShortDateString() + "][B 2 " +
                         new DateTime(2030, 1, 3).ToShortDateString() + "].",
                Mail.CreateBody(template, Books, user, "Выдача"));
            Assert.Equal("Ivanov, Возврат:[A 1 ][B 2 ].", Mail.CreateBody(template, Books, user, "Возврат"));
            // With no {endBookTemplate}, the repeated part runs to the end of the template.
            // %orderstate% comes out empty here even though each book has an OrderStatus.
            Assert.Equal("x:A;B;", Mail.CreateBody("x:{startBookTemplate}%bookname%%orderstate%;", Books, user, "Заказ"));
            // The subject template takes the fourth argument as the operation and the fifth as the
            // user name.
            Assert.Equal("Выдача Ivanov", new Mail("%operation% %username%", "", "to@example.org", "Выдача", "Ivanov").Subject);
        }
    }
}
