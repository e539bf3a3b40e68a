/*
 * Runs ClassMain's read side against an in-process TestServer. It covers Initialize's URL
 * completion, version choice and error text, and GetMailMessages on own and shared folders,
 * including its unread and mark-as-read flags. It also checks the null results with LastError on
 * failure and the fields a fetched MailMessage exposes.
 */
using System;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Xunit;

namespace EWShelpers.Tests
{
    public class ReadTests
    {
        [Fact]
        public void Initialize_CompletesUrl_PicksVersion_AndReportsWrongPassword()
        {
            using (var server = new TestServer())
            {
                var main = new ClassMain();
                // Server.Url ends in a slash, so the expected service URL is that root with
                // EWS/Exchange.asmx appended; an empty string means success.
                Assert.Equal("", main.Initialize("Exchange2010_SP2", server.Url, "CORP", "User", "secret"));
                Assert.Equal(server.Url + "EWS/Exchange.asmx", main.Service.Url.ToString());
                Assert.Equal(ExchangeVersion.Exchange2010_SP2, main.Service.RequestedServerVersion);

                // An unknown version name is expected to fall back to Exchange2007_SP1, and an
                // email-style user with no domain still connects.
                Assert.Equal("", main.Initialize("Exchange2099", server.Url, "", "user@example.test", "secret"));
                Assert.Equal(ExchangeVersion.Exchange2007_SP1, main.Service.RequestedServerVersion);

                // The server was started with password "secret", so a wrong one must give error
                // text holding the HTTP status 401.
                Assert.Contains("401", main.Initialize("", server.Url, "", "user", "wrong"));
            }
        }

        [Fact]
        public void GetMailMessages_ReadsOwnAndSharedFolders()
        {
            using (var server = new TestServer())
            {
                // Paths are mailbox, then folders, then file, under the server root.
                server.Add("user@example.test/Inbox/Orders/1.eml", TestServer.Mail("Order"));
                server.Add("boss@example.test/Inbox/1.eml", TestServer.Mail("Boss inbox"));
                server.Add("boss@example.test/Inbox/Sub/1.eml", TestServer.Mail("Boss sub"));
                ClassMain main = server.Connect();

                // Own folders are backslash paths from the mailbox root, shared:address reads that
                // mailbox's Inbox, and ::: separates the address from a folder path inside it.
                Assert.Equal("Order", main.GetMailMessages("Inbox\\Orders", 10, false, false).Single().Subject);
                Assert.Equal("Boss inbox", main.GetMailMessages("shared:boss@example.test", 10, false, false).Single().Subject);
                Assert.Equal("Boss sub", main.GetMailMessages("shared:boss@example.test:::Inbox\\Sub", 10, false, false).Single().Subject);
            }
        }

        [Fact]
        public void GetMailMessages_OnlyUnread_CountAndSetReaded()
        {
            using (var server = new TestServer())
            {
                for (int i = 1; i <= 3; i++)
                    server.Add($"user@example.test/Inbox/{i}.eml", TestServer.Mail("Message " + i));
                ClassMain main = server.Connect();

                // With three unread messages and both flags true, the first call returns 2 and
                // marks them, the next returns only Message 3, then none is unread, and a full
                // read sees all 3 as seen.
                Assert.Equal(2, main.GetMailMessages("Inbox", 2, true, true).Count);
                Assert.Equal("Message 3", main.GetMailMessages("Inbox", 10, true, true).Single().Subject);
                Assert.Empty(main.GetMailMessages("Inbox", 10, true, false));
                Assert.Equal(3, main.GetMailMessages("Inbox", 10, false, false).Count(x => x.IsSeen));
            }
        }

        [Fact]
        public void GetMailMessages_ErrorsReturnNullWithLastError()
        {
            var idle = new ClassMain();
            // Before Initialize the call is expected to return null and set LastError rather than
            // throw.
            Assert.Null(idle.GetMailMessages("Inbox", 10, false, false));
            Assert.Equal("Not initialized", idle.LastError);

            using (var server = new TestServer())
            {
                ClassMain main = server.Connect();
                // An address that is not an email and a folder path that does not exist each
                // return null with their own message.
                Assert.Null(main.GetMailMessages("shared:not-an-address", 10, false, false));
                Assert.Equal("Shared mail not-an-address is not valid.", main.LastError);
                Assert.Null(main.GetMailMessages("Inbox\\Missing", 10, false, false));
                Assert.Equal("Could not find folder Inbox\\Missing.", main.LastError);
            }
        }

        [Fact]
        public void FetchedMessage_ReportsItsFields()
        {
            using (var server = new TestServer())
            {
                // From and Sender differ, To mixes a named and a bare address, and the body has
                // plain, HTML and attachment parts.
                server.Add("user@example.test/Inbox/1.eml", @"From: Anna Petrova <anna@example.test>
Sender: Desk <desk@example.test>
To: User <user@example.test>, bob@example.test
Cc: Carol <carol@example.test>
Subject: Fields
Date: Mon, 07 Dec 2026 10:00:00 +0000
Content-Type: multipart/mixed; boundary=""m""

--m
Content-Type: multipart/alternative; boundary=""a""

--a
Content-Type: text/plain

Plain body
--a
Content-Type: text/html

<p>Html body</p>
--a--
--m
Content-Type: application/octet-stream
Content-Disposition: attachment; filename=""data.bin""

xyz
--m--
");
                MailMessage message = server.Connect().GetMailMessages("Inbox", 10, false, false).Single();

                Assert.Equal("anna@example.test", message.From.Address);
                Assert.Equal("desk@example.test", message.Sender.Address);
                Assert.Equal(new[] { "user@example.test", "bob@example.test" }, message.ToRecipients.Select(x => x.Address));
                Assert.Equal("carol@example.test", message.CcRecipients.Single().Address);
                // Address lists are joined with "; ", while DisplayTo uses the display name where
                // one exists and the bare address otherwise.
                Assert.Equal("user@example.test; bob@example.test", message.ToAddresses);
                Assert.Equal("carol@example.test", message.CcAddresses);
                Assert.Equal("User; bob@example.test", message.DisplayTo);
                Assert.Equal("Fields", message.Subject);
                Assert.Equal("Plain body", message.Body.Trim());
                Assert.Equal("<p>Html body</p>", message.HtmlBody.Trim());
                Assert.Equal(new DateTime(2026, 12, 7, 10, 0, 0, DateTimeKind.Utc), message.Date.ToUniversalTime());
                Assert.Equal(1, message.CountAttachments);
                // ToString is expected as sender address, subject and attachment count joined by "
                // : ".
                Assert.Equal("anna@example.test : Fields : 1", message.ToString());
            }
        }
    }
}
