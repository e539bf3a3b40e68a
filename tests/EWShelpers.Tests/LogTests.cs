/*
 * Checks that ClassLog.Write, given first a plain string and then an exception, appends both texts
 * to EWShelpers.log in the application startup folder.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace EWShelpers.Tests
{
    public class LogTests
    {
        [Fact]
        public void Write_AppendsEveryEntry()
        {
            string log = Path.Combine(Application.StartupPath, "EWShelpers.log");
            File.Delete(log);

            ClassLog.Write("first entry");
            ClassLog.Write(new InvalidOperationException("second entry"));

            string text = File.ReadAllText(log);
            Assert.Contains("first entry", text);
            Assert.Contains("second entry", text);
        }
    }
}
