using System.IO;
using BrimeRel.Start;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>The job tests' steps: the start program's commands on a phone launched as the start launches it.</summary>
    internal static class PhoneCommands
    {
        // The server stand-in's seeded account (one profile).
        public const string Email = "demo@example.org";
        public const string Password = "demo1234";

        // Does each command, as typed on the start program's standard input; returns the screen it prints after the last.
        public static string Run(this Phone phone, params string[] commands)
        {
            // A command answers null when done; any text is its error and fails the step.
            foreach (string command in commands)
                Assert.Null(Program.Command(phone, command));
            return Screen.Describe(phone);
        }

        // A new user's phone launched and past the privacy-policy question: the login screen, the app registered.
        public static Phone OnLoginScreen(string dataDirectory = null, bool consoleOn = true)
        {
            // With consoleOn false, there is no console to find after login.
            var phone = new Phone(dataDirectory, consoleOn: consoleOn);
            phone.Launch();
            phone.Run("tap Accept");
            return phone;
        }

        // A data folder kept across launches (a phone started twice); removed by the caller.
        public static string NewDataDirectory()
        {
            // This is a new, uniquely named folder under the temp directory.
            return Directory.CreateTempSubdirectory("BrimeRel-phone-").FullName;
        }
    }
}
