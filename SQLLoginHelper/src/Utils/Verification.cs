/*
 * Argument guards that throw ArgumentNullException or ArgumentException named after the checked
 * parameter. Each guard first requires a non-empty parameter name.
 */
using System;

namespace SQLLoginHelper.Utils
{
    public static class Verification
    {
        private static void CheckParameterName(string argumentName)
        {
            if (string.IsNullOrEmpty(argumentName))
            {
                // A missing name throws here, before the argument itself is checked, even when the
                // argument is valid.
                throw new ArgumentException(Resources.ArgumentNameMustBeSpecified);
            }
        }

        public static void CheckArgumentForNull<T>(T argument, string argumentName)
            where T : class
        {
            CheckParameterName(argumentName);

            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        public static void CheckStringForNullOrEmpty(string argument, string argumentName, string message)
        {
            CheckParameterName(argumentName);

            if (string.IsNullOrEmpty(argument))
            {
                throw new ArgumentException(message, argumentName);
            }
        }

        public static void CheckStringForNullOrEmpty(string argument, string argumentName)
        {
            // Builds the default message from a resource format, with the argument name as its
            // first placeholder.
            CheckStringForNullOrEmpty(argument, argumentName, string.Format(Resources.ArgumentCantBeNullOrEmpty, argumentName));
        }
    }
}
