/*
 * Property attribute whose validator requires the value to name an existing file; with AllowEmpty
 * set, null, empty or whitespace text passes.
 */
using System;
using LorriNo.Core.DataAccess;

using System.IO;

namespace MultiTimer.Validators
{
    [AttributeUsage(AttributeTargets.Property)]
    public class FileNameAttribute: ValidatorAttribute
    {
        public bool AllowEmpty = false;

        public override Validator GetValidator()
        {
            return new Validator(delegate(object obj, object value)
            {
                if (AllowEmpty && (string.IsNullOrEmpty((string)value) || value.ToString().Trim().Length == 0))
                    return null;

                // Directory paths fail too, since File.Exists checks only for files.
                if (value == null || !File.Exists((string)value))
                    return "File does not exist";

                return null;
            });
        }
    }
}
