/*
 * Checks ClassMain's sending helpers end to end: each test seeds mailboxes, sends through
 * NewMessage, CreateForward or CreateReply, then reads what arrived. Received reads a mailbox's
 * Inbox through the shared: prefix and uses Single, so that Inbox must hold exactly one message.
 */
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Xunit;

namespace EWShelpers.Tests
{
    public class SendTests
    {
        private static MailMessage Received(ClassMain main, string mailbox)
        {
            return main.GetMailMessages("shared:" + mailbox, 10, false, false).Single();
        }

        [Fact]
        public void NewMessage_SendsToEachRecipient_InItsBodyType()
        {
            using (var server = new TestServer())
            {
                // A message in Inbox/Sub creates each recipient's mailbox directory while leaving
                // its Inbox empty for Received.
                server.Add("a@x.test/Inbox/Sub/0.eml", TestServer.Mail("none"));
                server.Add("b@y.test/Inbox/Sub/0.eml", TestServer.Mail("none"));
                ClassMain main = server.Connect();

                // The blank entry between the semicolons is expected to be skipped, so each of the
                // two recipients gets one copy listing just both addresses; true asks for an HTML
                // body.
                main.NewMessage("a@x.test; ;b@y.test", "Html news", "<b>Hi</b>", true).Send();
                foreach (string mailbox in new[] { "a@x.test", "b@y.test" })
                {
                    MailMessage received = Received(main, mailbox);
                    Assert.Equal("Html news", received.Subject);
                    Assert.Equal("<b>Hi</b>", received.HtmlBody.Trim());
                    Assert.Equal("user@example.test", received.From.Address);
                    Assert.Equal("a@x.test; b@y.test", received.ToAddresses);
                }

                main.NewMessage("user@example.test", "Text news", "Plain hi", false).Send();
                // The caller's Inbox starts empty, so the message sent to self is the only one;
                // false should yield a text-typed body on the underlying item.
                MailMessage text = main.GetMailMessages("Inbox", 10, false, false).Single();
                Assert.Equal("Plain hi", text.Body.Trim());
                Assert.Equal(BodyType.Text, text.Instance.Body.BodyType);
            }
        }

        [Fact]
        public void CreateForward_SendsPrefixOriginalAndAttachments()
        {
            using (var server = new TestServer())
            {
                server.Add("user@example.test/Inbox/1.eml", @"From: anna@example.test
To: user@example.test
Subject: Report
Content-Type: multipart/mixed; boundary=""m""

--m
Content-Type: text/html

<p>Original</p>
--m
Content-Type: text/plain
Content-Disposition: attachment; filename=""r.txt""

data
--m--
");
                server.Add("boss@example.test/Inbox/Sub/0.eml", TestServer.Mail("none"));
                ClassMain main = server.Connect();
                MailMessage original = main.GetMailMessages("Inbox", 10, false, false).Single();

                // The forward's body is expected to be the given HTML placed directly before the
                // original HTML, with the attachment carried over.
                main.CreateForward(original.Instance, "boss@example.test", "Look", "<i>FYI</i>").Send();
                MailMessage received = Received(main, "boss@example.test");
                Assert.Equal("Look", received.Subject);
                Assert.Equal("<i>FYI</i><p>Original</p>", received.HtmlBody.Trim());
                Assert.Equal("r.txt", received.Attachments.Single().Name);
            }
        }

        [Fact]
        public void CreateReply_GoesToSender_InOriginalFormat_AndReplyAllToOthers()
        {
            using (var server = new TestServer())
            {
                // Message 1 is plain text from boss to the caller and carol; message 2 is HTML
                // with carol on Cc.
                server.Add("user@example.test/Inbox/1.eml", TestServer.Mail("Question", "boss@example.test", "user@example.test, carol@example.test"));
                server.Add("user@example.test/Inbox/2.eml", "From: boss@example.test\nTo: user@example.test\nCc: carol@example.test\nSubject: Html question\nContent-Type: text/html\n\n<p>Why?</p>\n");
                server.Add("boss@example.test/Inbox/Sub/0.eml", TestServer.Mail("none"));
                server.Add("carol@example.test/Inbox/Sub/0.eml", TestServer.Mail("none"));
                ClassMain main = server.Connect();
                // The test relies on these coming back in file order, 1.eml then 2.eml.
                var originals = main.GetMailMessages("Inbox", 10, false, false);

                // With reply-all false only the sender gets it: the subject gains RE:, the text is
                // the answer, a blank line and the original body, and carol's Inbox stays empty.
                main.CreateReply(originals[0].Instance, "Answer", false).Send();
                MailMessage reply = Received(main, "boss@example.test");
                Assert.Equal("RE: Question", reply.Subject);
                Assert.Equal("Answer\n\nQuestion text", reply.Body.Replace("\r\n", "\n").Trim());
                Assert.Null(main.GetMailMessages("shared:carol@example.test", 10, false, false).FirstOrDefault());

                // Deleting the first reply empties the boss's Inbox again so Received can find the
                // second one.
                reply.Delete();
                // An HTML original gives an HTML reply joined by two line breaks, and reply-all
                // true also reaches carol on Cc.
                main.CreateReply(originals[1].Instance, "Because", true).Send();
                reply = Received(main, "boss@example.test");
                Assert.Equal("RE: Html question", reply.Subject);
                Assert.Equal("Because<br/><br/><p>Why?</p>", reply.HtmlBody.Trim());
                Assert.Equal("RE: Html question", Received(main, "carol@example.test").Subject);
            }
        }
    }
}
