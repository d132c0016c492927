using System;

namespace SSAT.Utils
{
    /// <summary>
    /// Contais verification methods for argument validating.
    /// </summary>
    public static class Verification
    {
        /// <summary>
        /// Every public check runs this first, so a missing argument name fails with
        /// ArgumentException even when the argument itself is valid.
        /// </summary>
        private static void CheckParameterName(string argumentName)
        {
            if (String.IsNullOrEmpty(argumentName))
            {
                throw new ArgumentException(Resources.ArgumentNameMustBeSpecified);
            }
        }

        /// <summary>
        /// Checks object on null value. 
        /// </summary>
        /// <typeparam name="T">Type of object to check</typeparam>
        /// <param name="argument">Object to check</param>
        /// <param name="argumentName">Name of argument represented by given object</param>
        /// <exception cref="System.ArgumentNullException">Thrown object is null.</exception> 
        public static void CheckArgumentForNull<T>(T argument, string argumentName) where T: class
        {
            CheckParameterName(argumentName);

            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        /// <summary>
        /// Null and the empty string are treated alike; whitespace-only strings pass.
        /// </summary>
        public static void CheckStringForNullOrEmpty(string argument, string argumentName, string message)
        {
            CheckParameterName(argumentName);

            if (String.IsNullOrEmpty(argument))
            {
                throw new ArgumentException(message, argumentName);
            }
        }
        
        public static void CheckStringForNullOrEmpty(string argument, string argumentName)
        {
            // The default message embeds the argument name through the resource format string.
            CheckStringForNullOrEmpty(argument, argumentName, String.Format(Resources.ArgumentCantBeNullOrEmpty, argumentName));
        }
    }
}
