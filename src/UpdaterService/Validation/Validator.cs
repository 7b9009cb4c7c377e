/*
 * Throws ArgumentNullException carrying the given parameter name when the value is null; otherwise
 * it does nothing.
 */
using System;

namespace UpdaterService.Validation
{
    internal static class Validator
    {
        public static void ValidateObject(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
