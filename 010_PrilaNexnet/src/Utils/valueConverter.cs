using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

#region --movered from MYUtility--

namespace PrilaNex.net.Utils
{
	/// <summary>
    /// IValueConverter which uses passed Dictionary as a lookup table
    /// Useful for mapping enums to collections of GridViewColumn or CheckBox/RadioButton to Tab, etc
    /// </summary>
    public class MappingConverter : Dictionary<object, object>, IValueConverter
    {
        /// <summary>
        /// Returned for a null input before any dictionary entry is tried, so an entry with a null
        /// key is never reached through Convert.
        /// </summary>
        private object nullMapping;
        private object defaultMapping;

        /// <summary>
        /// Resulting value if Convert value is null
        /// If not defined, the only way to get Resulting value is to add entry to dictionary with Key = null
        /// </summary>
        public object NullMapping
        {
            get { return nullMapping; }
            set { nullMapping = value; }
        }

        /// <summary>
        /// Resulting value if corresponding Key is not found
        /// </summary>
        public object DefaultMapping
        {
            get { return defaultMapping; }
            set { defaultMapping = value; }
        }

        /// <summary>
        /// Entries are scanned in dictionary enumeration order and the first key that Compare
        /// accepts wins, so with loose matching (for example 1 and "1") the order in which entries
        /// were added can decide the result.
        /// </summary>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return nullMapping;
            }

            foreach (var e in this)
            {
                if (Compare(value, e.Key))
                {
                    return e.Value;
                }
            }

            // Returning defaultMapping or null gives the same result; an unset DefaultMapping
            // means no match yields null.
            if (defaultMapping != null)
            {
                return defaultMapping;
            }
            return null;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public bool Compare(object value, object key)
        {
            // An exact type check, so a boxed float, long or decimal skips this branch and falls
            // through to Equals and the invariant string comparison below.
            if (value != null && value.GetType() == typeof(Double)) /// no nullable double
            {
                /// but even "if (value is Double)" seems to work, it's a little strange :-\
                if (key == null)
                {
                    return false;
                }

                var valueDouble = (Double)value;
                var parameterDouble = System.Convert.ToDouble(key);

                // Special case NaN, NegativeInfinity and PositiveInfinity, because they don't compare with anything, including NaN.
                if (Double.IsNaN(parameterDouble) && Double.IsNaN(valueDouble))
                {
                    return true;
                }
                else if (Double.IsPositiveInfinity(parameterDouble) && Double.IsPositiveInfinity(valueDouble))
                {
                    return true;
                }
                else if (Double.IsNegativeInfinity(parameterDouble) && Double.IsNegativeInfinity(valueDouble))
                {
                    return true;
                }
                else
                {
                    // Plain equality, so 0.1 + 0.2 does not match a key of 0.3.
                    if (parameterDouble == valueDouble)
                    {
                        return true;
                    }
                }
                return false;
            }
            if (value != null && value.GetType() == typeof(Int32))
            {
                // no nullable int
                if (key == null)
                {
                    return false;
                }

                var valueInt = (Int32)value;

                // Convert.ToInt32 rounds a fractional key to the nearest even integer, so a key of
                // 2.5 matches 2 and a key of 3.5 matches 4.
                if (System.Convert.ToInt32(key) == valueInt)
                {
                    return true;
                }
                return false;
            }
            if (value != null && value.GetType() == typeof(Boolean)) /// no nullable bool
            {
                if (key == null)
                {
                    return false;
                }

                var valueBool = (Boolean)value;

                if (System.Convert.ToBoolean(key) == valueBool)
                {
                    return true;
                }
                return false;
            }

            if (Equals(value, key))
            {
                return true;
            }
            // Last resort: 1.5m and the string "1.5" both format as "1.5" under the invariant
            // culture and so match, whatever the current culture is.
            return value != null && key != null && System.Convert.ToString(value, CultureInfo.InvariantCulture) == System.Convert.ToString(key, CultureInfo.InvariantCulture);
        }
    }


    #region Logic converters
    /// <summary>
    /// Simple converter parameter == value -> true otherwise -> false
    /// </summary>
    public class MatchValueConverter : IValueConverter
    {
        /// <summary>
        /// Used by the Visible and NotVisible converters too, so a change here changes all three.
        /// The parameter is often a XAML string, so for numbers and bools it is converted to the
        /// value's type before comparing.
        /// </summary>
        internal static bool Compare(object value, object parameter)
        {
            var valueType = value?.GetType();
            if (valueType == typeof(Double)) /// no nullable double
            {
                if (parameter == null) return false;

                var valueDouble = (Double)value;
                var parameterDouble = System.Convert.ToDouble(parameter);

                // Special case NaN, NegativeInfinity and PositiveInfinity, because they don't compare with anything, including NaN.
                if (Double.IsNaN(parameterDouble) && Double.IsNaN(valueDouble))
                {
                    return true;
                }
                else if (Double.IsPositiveInfinity(parameterDouble) && Double.IsPositiveInfinity(valueDouble))
                {
                    return true;
                }
                else if (Double.IsNegativeInfinity(parameterDouble) && Double.IsNegativeInfinity(valueDouble))
                {
                    return true;
                }
                else
                {
                    if (parameterDouble == valueDouble)
                    {
                        return true;
                    }
                }
            }
            else if (valueType == typeof(Single)) /// no nullable float
            {
                if (parameter == null) return false;

                var valueFloat = (Single)value;
                var parameterFloat = System.Convert.ToSingle(parameter);

                // Special case NaN, NegativeInfinity and PositiveInfinity, because they don't compare with anything, including NaN.
                if (Single.IsNaN(parameterFloat) && Double.IsNaN(valueFloat))
                {
                    return true;
                }
                else if (Single.IsPositiveInfinity(parameterFloat) && Single.IsPositiveInfinity(valueFloat))
                {
                    return true;
                }
                else if (Single.IsNegativeInfinity(parameterFloat) && Single.IsNegativeInfinity(valueFloat))
                {
                    return true;
                }
                else
                {
                    if (parameterFloat == valueFloat)
                    {
                        return true;
                    }
                }
            }
            else if (valueType == typeof(Int32)) /// no nullable int
            {
                if (parameter == null) return false;

                var valueInt = (Int32)value;
                // Convert.ToInt32 throws on a string that is not an integer, so a parameter like
                // "abc" bound to an int value throws rather than returning false.
                return System.Convert.ToInt32(parameter) == valueInt;
            }
            else if (valueType == typeof(Boolean)) /// no nullable bool
            {
                if (parameter == null) return false;

                var valueBool = (Boolean)value;
                return System.Convert.ToBoolean(parameter) == valueBool;
            }

            else if (valueType != null && valueType.IsEnum && parameter is string) // safety
                value = value.ToString();

            // Also reached after the float and double branches fail. There Equals compares the
            // boxed number with the raw parameter, which for a string parameter is false.
            return Equals(value, parameter);
        }

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Compare(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// parameter == value -> Visible :Collapsed
    /// </summary>
    public class VisibleIfMatchConverter : MatchValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Collapsed rather than Hidden, so a non-matching element takes no layout space.
            return Compare(value, parameter) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    ///  value == parameter -> Collapsed : Visible
    /// </summary>
    public class NotVisibleIfMatchConverter : MatchValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Compare(value, parameter) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }
    }
    #endregion
}
#endregion
