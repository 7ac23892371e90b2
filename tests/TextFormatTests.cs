/*
 * Parses SMS rows from delimited text and send results from XML. Both parsers are checked on input
 * that is missing or carries extra fields.
 */
using System.Collections.Generic;
using Foresight.Service.Mail;
using Xunit;

namespace Foresight.Service.Tests
{
    public class TextFormatTests
    {
        [Fact]
        public void SmsRowsWithoutTheLaterFieldsStillLoad()
        {
            List<SMSMessage> messages = new List<SMSMessage>();
            // The first row has ten fields and the second eleven. The first row's tenth field,
            // "1", sets IsReply, while its missing later fields leave Status at 0 and
            // SendingNumber null. The second row's eleventh field supplies Status 3.
            SMSMessage.LoadFromString("7ª0ªcustªappªsrcªidªmeª111ªhiª1«  «8ª0ªcustªappªsrcªidªmeª222ªhoª0ª3", messages);

            Assert.Equal(2, messages.Count);
            Assert.True(messages[0].IsReply);
            Assert.Equal(0, messages[0].Status);
            Assert.Null(messages[0].SendingNumber);
            Assert.Equal("ho", messages[1].Message);
            Assert.Equal(3, messages[1].Status);
        }

        [Fact]
        public void SendResultsMatchElementNamesIgnoringCase()
        {
            // Element names such as ID and phonenumber are matched whatever their case. The
            // unknown Other element is skipped. An empty Result still yields an entry, with Id
            // left at 0.
            SMSSendResult[] results = SMSSendResult.FromXml("<root><Result><ID>5</ID><phonenumber>111</phonenumber><Other>x</Other></Result><Result /></root>");

            Assert.Equal(2, results.Length);
            Assert.Equal(5, results[0].Id);
            Assert.Equal("111", results[0].PhoneNumber);
            Assert.Equal(0, results[1].Id);
        }
    }
}
