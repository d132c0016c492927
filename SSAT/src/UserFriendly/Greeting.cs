/*
 * Picks a random greeting line from the greetings resource and fills in the current Windows user
 * name. The resource text is split into non-empty lines. One line is chosen at random, and any
 * %username% placeholder is replaced with the account name minus its domain part. It yields an
 * empty string when the resource has no lines.
 */
using System;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace SSAT.UserFriendly
{
    internal static class Greeting
    {
        public static string Next()
        {
            string[] greetings = GetGreetings();

            if (greetings.Length > 0)
            {
                Random rnd = new Random();
                // Random.Next(n) returns 0 to n-1, so the index always falls inside the array.
                int index = rnd.Next(greetings.Length);

                string greeting = greetings[index];
                return Format(greeting);
            }

            // Reached when the resource is null, empty or made only of line breaks.
            return string.Empty;
        }
        
        private static string[] GetGreetings()
        {
            string allGreetings = Resources.Greetings;

            if (string.IsNullOrEmpty(allGreetings))
            {
                return new string[0];
            }

            // Splitting on both CRLF and bare LF handles either line-ending style in the resource;
            // RemoveEmptyEntries drops blank lines.
            return allGreetings.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Format(string greeting)
        {
            string result = greeting;

            if (greeting.Contains("%username%"))
            {
                string userName = GetUserName();
                // The pattern has no regex metacharacters, so this replaces every literal
                // occurrence of the placeholder.
                result = Regex.Replace(greeting, "%username%", userName);
            }

            return result;
        }

        private static string GetUserName()
        {
            string result = string.Empty;

            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if (identity != null)
            {
                result = identity.Name;
                int index = result.IndexOf("\\");
                if (index != -1)
                {
                    result = result.Substring(index + 1, result.Length - index - 1);
                }
            }

            return result;
        }
    }
}
