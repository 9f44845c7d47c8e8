/*
 * Accepts null, any DateTime, or a string that DateTime.TryParse can read under the current
 * culture; every other value fails, and an empty string fails the parse.
 */
using System;

namespace Calnodex.F0
{
    /// <summary>
    /// 验证判断一个字段的值是否为时间
    /// 为真返回true，反之返回false
    /// </summary>
    public class ValidateDateNull : ValidateBase
    {
        public override bool Check(object value)
        {
            if (value == null)
                return true;

            if (value is DateTime)
                return true;

            if (value is string)
            {
                DateTime date;
                return DateTime.TryParse(value.ToString(), out date);
            }

            return false;
        }
    }
}
