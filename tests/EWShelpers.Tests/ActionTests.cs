/*
 * Tests the per-message actions of MailMessage against a TestServer. Each server test seeds .eml
 * files under mailbox/folder paths before calling Connect. It then lists a folder with
 * GetMailMessages and checks the action's effect by listing again or by reading the written files.
 * The last test loads an .eml file from a temporary directory with no server at all.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace EWShelpers.Tests
{
    public class ActionTests
    {
        /// <summary>
        /// A multipart message whose first part, having no Content-Disposition, is the body,
        /// followed by the attachments a.txt (alpha) and b.txt (beta) at indexes 0 and 1; doubled
        /// quotes are the verbatim-string escape.
        /// </summary>
        private const string WithAttachments = @"From: anna@example.test
To: user@example.test
Subject: Files
Content-Type: multipart/mixed; boundary=""m""

--m
Content-Type: text/plain

See files
--m
Content-Type: text/plain
Content-Disposition: attachment; filename=""a.txt""

alpha
--m
Content-Type: text/plain
Content-Disposition: attachment; filename=""b.txt""

beta
--m--
";

        [Fact]
        public void IsSeen_WritesReadFlagToServer()
        {
            using (var server = new TestServer())
            {
                server.Add("user@example.test/Inbox/1.eml", TestServer.Mail("Flag"));
                ClassMain main = server.Connect();
                MailMessage message = main.GetMailMessages("Inbox", 10, false, false).Single();

                message.IsSeen = true;
                // With the third argument true only unread messages are listed, per these
                // assertions, so a fresh listing shows whether the seen flag reached the server.
                Assert.Empty(main.GetMailMessages("Inbox", 10, true, false));
                message.IsSeen = false;
                Assert.Single(main.GetMailMessages("Inbox", 10, true, false));
            }
        }

        [Fact]
        public void MoveToFolder_MovesToOwnAndSharedFolders_AndReportsMissingFolder()
        {
            using (var server = new TestServer())
            {
                server.Add("user@example.test/Inbox/Done/0.eml", TestServer.Mail("Old"));
                server.Add("user@example.test/Inbox/1.eml", TestServer.Mail("First"));
                server.Add("user@example.test/Inbox/2.eml", TestServer.Mail("Second"));
                server.Add("boss@example.test/Inbox/0.eml", TestServer.Mail("Boss"));
                ClassMain main = server.Connect();
                var messages = main.GetMailMessages("Inbox", 10, false, false);

                // A missing folder is reported as a message string rather than an exception, and
                // the next assertion checks that nothing moved; success gives an empty string.
                Assert.Equal("Could not find folder Inbox\\Nope.", messages[0].MoveToFolder("Inbox\\Nope"));
                // The count is 2, not 3, so listing Inbox leaves out the message in its subfolder
                // Done.
                Assert.Equal(2, main.GetMailMessages("Inbox", 10, false, false).Count);

                // This relies on file-name order in the listing, so messages[0] is 1.eml (First);
                // a backslash separates folder levels.
                Assert.Equal("", messages[0].MoveToFolder("Inbox\\Done"));
                // The shared: form names another mailbox by address with the folder after the
                // colons; the last assertion reads Second back from that Inbox.
                Assert.Equal("", messages[1].MoveToFolder("shared:boss@example.test:::Inbox"));
                Assert.Empty(main.GetMailMessages("Inbox", 10, false, false));
                Assert.Contains("First", main.GetMailMessages("Inbox\\Done", 10, false, false).Select(x => x.Subject));
                Assert.Contains("Second", main.GetMailMessages("shared:boss@example.test", 10, false, false).Select(x => x.Subject));
            }
        }

        [Fact]
        public void Delete_MovesToDeletedItems()
        {
            using (var server = new TestServer())
            {
                server.Add("user@example.test/Inbox/1.eml", TestServer.Mail("Gone"));
                ClassMain main = server.Connect();

                main.GetMailMessages("Inbox", 10, false, false).Single().Delete();
                Assert.Empty(main.GetMailMessages("Inbox", 10, false, false));
                // Deleted Items was never seeded, yet the deleted message is listed there by its
                // display name.
                Assert.Equal("Gone", main.GetMailMessages("Deleted Items", 10, false, false).Single().Subject);
            }
        }

        [Fact]
        public void SaveMessage_AndSaveMessageAs_WriteTheMime()
        {
            using (var server = new TestServer())
            {
                string source = server.Add("user@example.test/Inbox/1.eml", TestServer.Mail("Saved"));
                MailMessage message = server.Connect().GetMailMessages("Inbox", 10, false, false).Single();

                message.SaveMessage(server.Root);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(server.Root, "user@example.testInbox1.eml.eml")));
                string path = Path.Combine(server.Root, "out", "deep", "copy.eml");
                // The out and deep directories do not exist yet, so SaveMessageAs must create
                // them.
                message.SaveMessageAs(path);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void SaveAttachments_NumbersClashes_FiltersAndSavesByIndex()
        {
            using (var server = new TestServer())
            {
                server.Add("user@example.test/Inbox/1.eml", WithAttachments);
                MailMessage message = server.Connect().GetMailMessages("Inbox", 10, false, false).Single();
                string dir = Directory.CreateDirectory(Path.Combine(server.Root, "all")).FullName;
                File.WriteAllText(Path.Combine(dir, "a.txt"), "taken");

                Assert.Equal("", message.SaveAttachments(dir));
                // a.txt is already taken, so the first attachment becomes a (1).txt while b.txt
                // keeps its name; AttachmentFiles keeps attachment order.
                Assert.Equal(new[] { Path.Combine(dir, "a (1).txt"), Path.Combine(dir, "b.txt") }, message.AttachmentFiles);
                Assert.Equal("alpha", File.ReadAllText(message.AttachmentFiles[0]).Trim());

                string some = Directory.CreateDirectory(Path.Combine(server.Root, "some")).FullName;
                // The pattern ^B selects b.txt, so the filter ignores case.
                Assert.Equal("", message.SaveAttachmentsWithFilter(some, "^B"));
                Assert.Equal(new[] { "b.txt" }, Directory.GetFiles(some).Select(Path.GetFileName));

                string one = Path.Combine(server.Root, "one", "x.txt");
                Assert.Equal("", message.SaveAttachmentAs(one, 1));
                Assert.Equal("beta", File.ReadAllText(one).Trim());
                // Indexes start at 0, so with two attachments 2 is out of range and gives this
                // message instead of throwing.
                Assert.Equal("Index out of range", message.SaveAttachmentAs(one, 2));
            }
        }

        [Fact]
        public void LoadFileEml_ReadsFileWithoutServer()
        {
            string dir = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "in.eml");
            File.WriteAllText(file, WithAttachments);
            var main = new ClassMain();

            MailMessage message = main.LoadFileEml(file);
            Assert.Equal("Files", message.Subject);
            Assert.Equal("anna@example.test", message.From.Address);
            Assert.Equal("user@example.test", message.ToAddresses);
            Assert.Equal("See files", message.Body.Trim());
            Assert.Equal("", message.SaveAttachments(dir));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(dir, "b.txt")).Trim());
            message.SaveMessageAs(Path.Combine(dir, "out.eml"));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(dir, "out.eml")));

            // A missing file gives null rather than an exception.
            Assert.Null(main.LoadFileEml(Path.Combine(dir, "missing.eml")));
            Directory.Delete(dir, true);
        }
    }
}
