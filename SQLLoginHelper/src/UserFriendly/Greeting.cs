using System;

using System.Security.Principal;
using System.Text.RegularExpressions;

namespace SQLLoginHelper.UserFriendly
{
    /// <summary>
    /// Provides you access and fromatting of greeting items
    /// </summary>
    internal static class Greeting
    {
        /// <summary>
        /// Pattern to be replaced with the current user name
        /// </summary>
        private const string UserNamePattern = "%username%";

        /// <summary>
        /// Returns random greeting with applied substitution patterns
        /// </summary>
        /// <returns></returns>
        public static string Next()
        {
            // get array of greetings
            string[] greetings = GetGreetings();
            // An empty or missing greeting resource gives an empty string, not an exception.
            if (greetings.Length > 0)
            {
                // initalize random number generator
                Random randomGenerator = new Random();
                // generate random index
                int greetingIndex = randomGenerator.Next(greetings.Length);
                // return selected greeting
                return Format(greetings[greetingIndex]);
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads greeting items from resources
        /// </summary>
        /// <returns>List of available greetings</returns>
        private static string[] GetGreetings()
        {
            // The resource holds one greeting per line; blank lines are dropped by the split.
            string greetingValue = Resources.Greetings;
            if (string.IsNullOrEmpty(greetingValue))
                return new string[0];

            // parse value
            return greetingValue.Split(new string[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Formats specified greeting
        /// </summary>
        private static string Format(string greeting)
        {
            string result = greeting;
            // replace user name
            if (greeting.Contains(UserNamePattern))
            {
                string userName = GetUserName();
                // The pattern holds no regex metacharacters, but the user name does go in as
                // replacement text, so a '$' in it would be read as a substitution.
                result = Regex.Replace(greeting, UserNamePattern, userName);
            }

            return result;
        }

        /// <summary>
        /// Gets current user name
        /// </summary>
        /// <returns>User name or empty string</returns>
        private static string GetUserName()
        {
            string userName = string.Empty;

            // get current security token
            WindowsIdentity user = WindowsIdentity.GetCurrent();
            if (user != null)
            {
                // get user name - delete domain name
                userName = user.Name;
                int slashIndex = userName.IndexOf(@"\");
                if (slashIndex != -1)
                    userName = userName.Substring(slashIndex + 1, userName.Length - slashIndex - 1);
            }

            return userName;
        }
    }
}
