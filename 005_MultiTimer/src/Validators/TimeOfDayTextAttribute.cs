/*
 * Property attribute whose validator accepts text that ParseTimeOfDay reads under the current
 * culture and returns an error message otherwise; AllowNull lets empty input pass.
 */
using System;
using LorriNo.Core.DataAccess;

using LorriNo.Core.Utils;
using System.Globalization;

namespace MultiTimer.Validators
{
    [AttributeUsage(AttributeTargets.Property)]
    public class TimeOfDayTextAttribute: ValidatorAttribute
    {
        public bool AllowNull = false;

        public TimeOfDayTextAttribute()
        {

        }

        public override Validator GetValidator()
        {
            return new Validator(delegate(object obj, object value)
            {
                if (AllowNull && (value == null || value.ToString().Trim().Length == 0))
                    return null;

                try
                {
                    // Uses the culture in effect at validation time, so which text counts as valid
                    // follows the user's regional settings.
                    TimeSpanStringUtil.ParseTimeOfDay((string)value, CultureInfo.CurrentCulture);
                }
                catch
                {
                    return "Value is not a valid time of day";
                }

                return null;
            });
        }
    }
}
