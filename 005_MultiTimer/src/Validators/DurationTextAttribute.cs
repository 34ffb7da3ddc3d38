/*
 * Property attribute whose validator accepts text that ParseTimeSpan can read and returns an error
 * message otherwise; AllowNull also lets null, empty and whitespace text pass.
 */
using System;
using LorriNo.Core.DataAccess;

using LorriNo.Core.Utils;

namespace MultiTimer.Validators
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DurationTextAttribute: ValidatorAttribute
    {
        public bool AllowNull = false;

        public DurationTextAttribute()
        {

        }

        public override Validator GetValidator()
        {
            return new Validator(delegate(object obj, object value)
            {
                if (AllowNull && (value == null || value.ToString().Trim().Length == 0))
                    return null;

                // Every failure lands in this catch and gives the same message, including a
                // non-string value failing the cast and a null value without AllowNull.
                try
                {
                    TimeSpanStringUtil.ParseTimeSpan((string)value);
                 }
                catch
                {
                    return "Value is not a valid duration, use hours:minutes:seconds";
                }

                return null;
            });
        }
    }
}
