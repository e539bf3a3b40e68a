/*
 * Initializes ClassMain for Exchange2013_SP1 with server, user and password from the arguments. An
 * empty error string means success; it then fetches messages from the folder argument and prints
 * each, else prints the error or LastError.
 */
using System;
using System.Collections.Generic;
using EWShelpers;

// Example caller: Example.exe SERVER USER PASSWORD FOLDER
class Program
{
    static void Main(string[] args)
    {
        using (var ews = new ClassMain())
        {
            string error = ews.Initialize("Exchange2013_SP1", args[0], "", args[1], args[2]);
            List<MailMessage> messages = error.Length > 0 ? null : ews.GetMailMessages(args[3], 10, false, false);
            if (messages == null)
                Console.WriteLine(error.Length > 0 ? error : ews.LastError);
            else
                messages.ForEach(x => Console.WriteLine(x));
        }
    }
}
