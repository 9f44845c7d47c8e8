/*
 * Implements the script language's unary and binary operators as static methods that take and
 * return object. Each method tests the runtime type of the left operand, and sometimes the right,
 * in a fixed order, so the first matching branch decides both the arithmetic used and the result
 * type. Mixed operands are mostly joined by turning the right operand into text and parsing that
 * text as the left operand's type. BigInteger takes priority when either side is one. Equal and
 * Contains feed InList and OnList, and the Objs filters match items by the text of one named
 * value. Several operators also act on Obj, Objs and ListDic, deleting items or assigning
 * F.Current.
 */
using System;
using System.Collections.Generic;
namespace Calnodex
{
    public static class FS
    {
        /// <summary>
        /// Unary minus for the six numeric types; any other value, including null and strings, is
        /// returned unchanged.
        /// </summary>
        static public object Negative(object number1)
        {
            if (number1 is decimal) return - (decimal)number1;
            if (number1 is float) return - (float)number1;
            if (number1 is int) return - (int)number1;
            if (number1 is double) return - (double)number1;
            if (number1 is long) return - (long)number1;
            if (number1 is BigInteger) return - (BigInteger)number1;
            return number1;
        }
        // Cộng
        static public object Add(object number1, object number2)
        {
            // A null left operand yields the right operand as is, so adding to an unset value acts
            // like assignment.
            if (number1 == null) return number2;
            // This is checked before the type branches so a big right value is never parsed as a
            // small type. The left value's trimmed text is parsed as a base-10 BigInteger, e.g. 5
            // + BigInteger 10 gives BigInteger 15.
            if (number2 is BigInteger)
            {
                BigInteger b2 = (BigInteger) number2;
				return b2+(new BigInteger(number1.ToString().Trim(),10));
            }
            if (number1 is decimal)
            {
                if (number2 is decimal) return (decimal)number1 + (decimal)number2;
                if (number2 == null) return number1;
                // A non-decimal right value goes through its text, so decimal 1.5 + int 2 gives
                // 3.5m and the result stays decimal.
                return ((decimal)number1) + decimal.Parse(number2.ToString());
            }
            if (number1 is float)
            {
                if (number2 is float) return (float)number1 + ((float)number2);
                if (number2 == null) return number1;
                else return ((float)number1) + float.Parse(number2.ToString());
            }
            if (number1 is int )
            {
                if (number2 is int) return (int)number1 + (int)number2;
                else if (number2 == null) return number1;
                else
                {
                    // Right text that is not an int, such as "2.5" or a long, is added as a
                    // decimal, as Subtract does; text that is no number adds 0.
                    int t = 0;
                    if (int.TryParse(number2.ToString(), out t)) return (int)number1 + t;
                    decimal d = 0;
                    if (decimal.TryParse(number2.ToString(), out d)) return (int)number1 + d;
                    return number1;
                }                
            }
            // A long left operand always yields long; right text that fails to parse adds 0.
            if (number1 is long)
            {
                if (number2 == null) return number1;
                else
                {
                    long t = 0;
                    long.TryParse(number2.ToString(), out t);
                    return (long) number1 + t;
                }
            }
            if (number1 is double)
            {
                if (number2 == null) return number1;
                else
                {
                    double t = 0;
                    double.TryParse(number2.ToString(), out t);
                    return (double)number1 + t;
                }
            }
            // Adding to a date adds the right operand as days, fractions included: 1.5 adds 36
            // hours. A null right operand gives null rather than the date.
            if (number1 is DateTime)
            {
                if (number2 == null) return null;
                double d = double.Parse(number2.ToString());
                return ((DateTime)number1).AddDays(d);
            }
            // String concatenation with the right value's text: "1" + 2 gives "12".
            if (number1 is string)
            {
				if(number2==null) return (string)number1;
                return ((string)number1) + number2.ToString();
            }
            if (number1 is BigInteger)
            {
                BigInteger b1 = (BigInteger)number1;
                return b1 + (new BigInteger(number2.ToString(),10));
            }
            // Other left types, such as bool, are returned unchanged and the right operand is
            // ignored.
            return number1;
        }
		// Trừ
        static public object Subtract(object number1, object number2)
        {
            // A null left operand returns the right operand without negating it: null - 5 gives 5.
            if (number1 == null) return number2;
            if (number2 is BigInteger)
            {
                BigInteger b = (BigInteger) number2;
                return (new BigInteger(number1.ToString(),10)) - b;
            }
            if (number1 is decimal)
            {
                if (number2 is decimal) return (decimal)number1 - (decimal)number2;
                if (number2 == null) return number1;
                return ((decimal)number1) - (decimal.Parse(number2.ToString()));
            }            
            // An int minus an int stays int. Any other right value makes the result decimal, e.g.
            // 5 - "1.5" gives 3.5m, so the result type depends on the right operand.
            if (number1 is int)
            {
                if (number2 == null) return number1;
                if (number2 is int) return (int)number1 - (int)number2;
                return (decimal)(int)number1 - decimal.Parse(number2.ToString());
            }
            if (number1 is long)
            {
                if (number2 == null) return number1;
                else
                {
                    long t = 0;
                    long.TryParse(number2.ToString(), out t);
                    return (long)number1 - t;
                }
            }
            
            if (number1 is float)
            {
                if (number2 is float) return (float)number1 - (float)number2;
                else if (number2 == null) return number1;
                return ((float)number1) - float.Parse(number2.ToString());
            }
            if (number1 is double)
            {
                if (number2 == null) return number1;
                else
                {
                    double t = 0;
                    double.TryParse(number2.ToString(), out t);
                    return (double)number1 - t;
                }
            }
            // Two dates give whole days from TimeSpan.Days, truncated toward zero: day 3 at 12:00
            // minus day 1 at 18:00 gives 1. Otherwise the right value is parsed as days and
            // subtracted.
            if (number1 is DateTime)
            {
                if (number2 is DateTime)
                {
                    DateTime d1 = (DateTime)number1;
                    return d1.Subtract((DateTime)number2).Days;
                }
                double d = double.Parse(number2.ToString());
                return ((DateTime)number1).AddDays(-d);
            }
            // Removes only the last occurrence of the right text: "abcabc" - "bc" gives "abca".
            // When the text is absent, control falls through the later checks and number1 is
            // returned unchanged.
            if (number1 is string)
            {
                string s = (string)number1;
                string s1 = number2.ToString();
                int i =s.LastIndexOf(s1);
                if(i>-1)
                {
                    s=s.Substring(0,i)+s.Substring(i+s1.Length);
                    return s;
                }
            }
            // For Objs, the right operand's text is looked up in objs.Key. The found Obj has
            // Delete called on it and is returned; a missing key gives null.
            if (number1 is Objs)
            {
                Objs objs = (Objs)number1;
                string s = number2.ToString();
                if(objs.Key.ContainsKey(s))
                {
                    Obj o = objs.Key[s];
                    o.Delete();
                    return o;
                }
                return null;
            }
            if (number1 is BigInteger)
            {
                BigInteger b = (BigInteger)number1;
                return b - (new BigInteger(number2.ToString(),10));
            }
            return number1;
        }
		// Chia
        static public object Division(object number1, object number2)
        {
			// Every branch runs inside this try. Any exception, such as a decimal or int division
			// by zero or a parse failure, stores its message in Cal.Error and makes the method
			// return 0m.
			try {
            if (number1 is int)
            {
                if (number2 == null) return number1;
                // int / int truncates toward zero: 7 / 2 gives 3 and -7 / 2 gives -3. An int with
                // any other right operand falls through to the decimal path at the end, so 7 / 2.0
                // gives 3.5m.
                if (number2 is int) return (int) number1 / (int)number2;
            }
            if (number1 is long)
            {
                if (number2 == null) return number1;
                // Only long or int right operands are handled here; other right types fall through
                // to the decimal path.
                if (number2 is long || number2 is int) return (long)number1 / Convert.ToInt64(number2);
            }
            if (number1 is float)
            {
                if (number2 is float) return (float)number1 / ((float)number2);
                if (number2 == null) return number1;
                return ( (float)number1) / (float.Parse( number2.ToString()));
            }
            if (number1 is double)
            {
                if (number2 == null) return number1;
                double d = 0;
                // A right value that does not parse becomes 0, and double division by zero gives
                // Infinity or NaN instead of throwing, so this case never reaches the catch.
                double.TryParse(number2.ToString(), out d);
                return (double)number1 / d;
            }
            if (number1 is decimal)
            {
                return (decimal)number1 / (decimal.Parse(number2.ToString()));
            }
            if (number1 is BigInteger)
            {
                BigInteger b1 = (BigInteger)number1;
                return b1 / (new BigInteger(number2.ToString(),10));
            }
            // The remaining left types, including numeric strings and int or long with a mixed
            // right operand, are divided as decimals. A null right operand counts as 1, so "9" /
            // null gives 9m.
            if (number2 == null) number2 = 1;
            return decimal.Parse(number1.ToString()) / decimal.Parse(number2.ToString());
			}  catch(Exception e)
			{
				Cal.Error = e.Message;
			}
			return new decimal(0);
        }
		// Nhân
        static public object Multify(object number1, object number2)
        {
            // A null right operand returns the left operand unchanged.
            if (number2 == null) return number1;
            if (number2 is BigInteger)
            {
                BigInteger b2 = (BigInteger) number2;
                return b2*(new BigInteger(number1.ToString(), 10));
            }
            // If either side is decimal, both texts are parsed as decimal. When parsing fails, the
            // empty catch lets the type branches below try instead.
            if ((number1 is decimal || number2 is decimal))
            {
                try
                {
                    return decimal.Parse(number1.ToString()) * decimal.Parse(number2.ToString());
                }
                catch { }
            }
           
            if (number1 is int)
            {
                // The right operand must parse as an int and the result stays int: 3 * "4" gives
                // 12.
                return ((int)number1) * int.Parse(number2.ToString());
            }
            if (number1 is long)
            {
                return ((long)number1) * long.Parse(number2.ToString());
            }
            if (number1 is float)
            {
                if (number2 is float) return (float)number1 * ((float)number2);
                return ((float)number1) * float.Parse(number2.ToString());
            }
            if (number1 is double)
            {
                double d = 0;
                double.TryParse(number2.ToString(), out d);
                return ((double)number1) * d;
            }
            if (number1 is BigInteger)
            {
                BigInteger b1 = (BigInteger)number1;
                return b1 * (new BigInteger(number2.ToString(),10));
            }
            // Objs times PartA drops the first and last characters of the PartA text and passes
            // the rest to objs.Columns. For example, a five-character text passes its middle
            // three.
            if(number1 is Objs)
            {
                Objs objs =(Objs)number1;
                if(number2 is PartA)
                {
                    PartA p =(PartA)number2;
                    string s = p.ToString();
                    s = s.Substring(1, s.Length - 2);
                    return objs.Columns(s);
                }
            }
            // Any unmatched pair, including Objs with a non-PartA right operand, gives 0m.
            return new decimal(0);
        }
		// Chia lấy dư
        static public object Module(object number1, object number2)
        {
            if (number1 is int)
            {
                // The sign follows the dividend: -7 % 3 gives -1.
                return (int)number1 % int.Parse(number2.ToString());
            }
            if (number1 is decimal && number2 is decimal)
            {
                // Convert.ToInt32 rounds the decimal remainder to the nearest integer, halves to
                // even: 7.5m % 2m is 1.5m, which becomes 2.
                return Convert.ToInt32((decimal)number1 % ((decimal)number2));
            }
            if (number1 is float)
            {
                // Math.Round rounds halves to even before the int remainder is taken, e.g. 7.6f %
                // 3 computes 8 % 3 and gives 2.
                int i = (int)Math.Round((float)number1);
                return i % int.Parse(number2.ToString());
            }
            if (number1 is BigInteger)
            {
                BigInteger b1 = (BigInteger)number1;
                return b1 % (new BigInteger(number2.ToString(), 10));
            }
            // Other pairs, such as long or decimal % int, give 0m.
            return new decimal(0);
        }
		// Luy thua
        static public object Power(object number1, object number2)
        {
            // The power is computed in double. A result whose magnitude is below int.MaxValue is
            // returned as int, e.g. 2^10 gives 1024. A larger result, such as 2^40, converts
            // number1 to BigInteger so the loop further down computes it exactly.
            if (number1 is int && number2 is int)
            {
                var val = Math.Pow(((int)number1), int.Parse( number2.ToString()));
                if (Math.Abs(val) < int.MaxValue) return (int)val;
                number1 = new BigInteger(number1.ToString(),10);
            }
            if (number1 is int && (number2 is double || number2 is decimal)) number1 = Convert.ToDouble((int)number1);
            // A long base follows the same overflow test and BigInteger fallback as the int case.
            if (number1 is long)
            {
                var val = Math.Pow(((long)number1), int.Parse(number2.ToString()));
                if (Math.Abs(val) < int.MaxValue) return (int)val;
                number1 = new BigInteger(number1.ToString(),10);
            }
            if (number1 is double)
            {
                if (number2 == null) return number1;
                double d1 = 0;
                double.TryParse(number2.ToString(), out d1);
                return Math.Pow((double)number1, d1);
            }
            if (number1 is decimal && number2 is decimal)
            {
                // Both values pass through double, so the result carries only double precision.
                return Convert.ToDecimal(Math.Pow(System.Convert.ToDouble((decimal)number1), System.Convert.ToDouble((decimal)number2)));
            }
            if (number1 is float)
            {
                // A float base returns a double, not a float.
                var val = Math.Pow(Convert.ToDouble((float)number1), System.Convert.ToDouble(number2));
                return val;
            }
            if (number1 is BigInteger)
            {
                BigInteger b1 = (BigInteger)number1;
                // The exponent is parsed as int and applied by repeated multiplication from 1. For
                // 3^4, rs runs 3, 9, 27, 81. An exponent of 0 or less leaves rs at 1.
                int i =int.Parse(number2.ToString());
                BigInteger rs = new BigInteger();
                rs = (BigInteger)1;
                for(int x=0;x<i;x++)
                {
                    rs = rs*(b1);
                }
                return rs;
            }
            return new decimal(0);
        }
		// So sánh bằng
        static public object Equal(object value1, object value2)
        {
            // Two nulls are equal and one null is unequal, so later branches can call ToString
            // safely.
            if (value1 == null && value2 == null) return true;
            if (value1 == null || value2 == null) return false;
            if (value1 is int)
            {
                if (value2 is int) return ((int)value1) == ((int)value2);
                // An int is compared by decimal value with a right text that F.IsNumberString
                // accepts, so 5 equals "5.0". Otherwise Object.Equals applies, and 5 against 5L is
                // false because boxed int and long are never equal.
                if(F.IsNumberString(value2.ToString())) return decimal.Parse(value1.ToString()) == decimal.Parse(value2.ToString());
				return value1.Equals(value2);
            }
            if (value1 is decimal)
            {
                // A decimal left parses the right text, so 2m equals both 2 and "2".
                decimal d2;
                return decimal.TryParse(value2.ToString(), out d2) && ((decimal)value1) == d2; 
            }
            if (value1 is long)
            {
                if (value2 is long) return ((long)value1) == ((long)value2);
                decimal l2;
                return decimal.TryParse(value2.ToString(), out l2) && ((decimal.Parse( value1.ToString()))) == l2;
            }
            // A date matches a DateRange when it lies within From and To, both ends inclusive.
            if (value1 is DateTime && value2 is DateRange)
            {
                DateTime d1 = (DateTime)value1;
				DateRange d2= (DateRange) value2;
				return d1>= d2.From && d1<=d2.To;
            }
			// A string is compared with the right value's text, so "5" equals 5.
			if(value1 is string && value2!=null) return ((string) value1) == value2.ToString();
            return value1.Equals(value2);
        }
		// Chứa
		static public object Contains(object value1, object value2)
		{
			// Case-insensitive substring test on both texts, using current-culture lower-casing;
			// null on either side gives false.
			if(value1==null || value2==null) return false;
			return value1.ToString().ToLower().Contains(value2.ToString().ToLower());
		}
        static public bool ContainsOne(string content, string pattern)
        {
            // True when any character of content appears in pattern; empty content gives false.
            for (int i = 0; i < content.Length; i++)
            {
                if (pattern.IndexOf(content[i]) >= 0) return true;
            }
            return false;
        }
        static public char FirstMeet(string content, string pattern)
        {
            // Returns the first content character found in pattern, or a space when none is found,
            // so a matched space looks the same as no match.
            for (int i = 0; i < content.Length; i++)
            {
                if (pattern.IndexOf(content[i]) >= 0) return content[i];
            }
            return ' ';
        }
        static public bool ContainsOneWord(string content, string[] words)
        {
            for (int i = 0; i < words.Length; i++)
            {
                // Ordinal ignore-case search; an empty entry in words matches any content because
                // IndexOf of an empty string returns 0.
                if (content.IndexOf(words[i],StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
		// Phu dinh
		static public object Not(object value)
		{
            // Only bool values are negated; anything else, including null, gives null.
            if (value is bool) return !(bool)value;
			return null;
		}
		// Khac nhau
		static public object NotEqual(object value1, object value2)
		{
			// Equal returns a bool on every path, so this cast always succeeds.
			return ! (bool) Equal(value1,value2);
		}
		// Va
		static public object And(object value1, object value2)
		{
			// A null on either side gives false. A false left gives false whatever the right is,
			// and non-bool operands give null.
			if(value1==null ||value2==null) return false;
			if(value1 is bool)
			{
				bool b1=(bool) value1;
				if(!b1) return false;
				if(value2 is bool) return b1 && (bool) value2;
			}
			return null;
		}
		// hoac
		static public object Or(object value1, object value2)
		{
			// A true left gives true even when the right is not bool, but a null on either side
			// gives false, so true Or null is false.
			if(value1==null ||value2==null) return false;
			if(value1 is bool)
			{
				bool b1=(bool) value1;
				if(b1) return true;
				if(value2 is bool) return b1 || (bool) value2;
			}
			return null;
		}
		// hoac loai tru
		static public object XOr(object value1, object value2)
		{
			// Only two bools produce an exclusive or; a null gives false and other types give
			// null.
			if(value1==null ||value2==null) return false;
			if(value1 is bool)
			{
				bool b1=(bool) value1;
				if(value2 is bool) return b1 ^ (bool) value2;
			}
			return null;
		}
		// logic xor
		static public object Bitwise(object number1, object number2)
		{
            // Exclusive or of the bits: the right operand is parsed as the left operand's type, so
            // 6 and "3" give 5. Other left types give int 0.
            if (number1 is int)
            {
                int i1 = (int)number1;
                int i2 = int.Parse(number2.ToString());
                return i1 ^ i2;
            }
			if(number1 is long)
			{
                long i1 = (long)number1;
                long i2 = long.Parse(number2.ToString());
				return i1 ^ i2;
			}
			return 0;
		}
		// Logic And
		static public object BitAnd(object number1, object number2)
		{
			// Bitwise and with the same parsing as the exclusive or: 6 and 3 give 2.
			if(number1 is int)
			{
                int i1 = (int) number1;
                int i2 = int.Parse(number2.ToString());
                return i1 & i2;
			}
			if(number1 is long)
			{
                long i1 = (long)number1;
                long i2 = long.Parse(number2.ToString());
				return i1 & i2;
			}
			return 0;
		}
		// logic Or
		static public object BitOr(object number1, object number2)
		{
            // Bitwise or with the same parsing: 6 and 3 give 7.
            if (number1 is int)
            {
                int i1 = (int)number1;
                int i2 = int.Parse(number2.ToString());
                return i1 | i2;
            }
            if (number1 is long)
            {
                long i1 = (long)number1;
                long i2 = long.Parse(number2.ToString());
                return i1 | i2;
            }
			return 0;
		}
        // So sanh lon hon
        static public object Greater(object value1, object value2)
        {
            // The branches run in order: int with int, decimal left with the right text parsed,
            // date with date, then any left that F.IsNumberType accepts, compared as decimals.
            // Strings and other types always give false. Smaller, GreaterEqual and SmallerEqual
            // use the same order.
            if (value1 == null || value2 == null) return false;
            if(value1 is int && value2 is int) return (int) value1>(int) value2;
			if(value1 is decimal) return ((decimal)value1)>(decimal.Parse(value2.ToString()));
			if(value1 is DateTime && value2 is DateTime) return ((DateTime) value1)>((DateTime) value2);
			if(F.IsNumberType(value1)) return decimal.Parse( value1.ToString()) > decimal.Parse( value2.ToString());
            return false;
        }
        // So sanh lon hon hay bang
        static public object GreaterEqual(object value1, object value2)
        {
            if (value1 == null || value2 == null) return false;
            if(value1 is int && value2 is int) return (int) value1>= (int) value2;
			if(value1 is decimal) return ((decimal)value1)>=(decimal.Parse(value2.ToString()));
			if(value1 is DateTime && value2 is DateTime) return ((DateTime) value1)>= ((DateTime) value2);
			if(F.IsNumberType(value1)) return decimal.Parse( value1.ToString()) >= decimal.Parse( value2.ToString());
            return false;
        }
        // So sánh nhỏ hơn
        static public object Smaller(object value1, object value2)
        {
            if (value1 == null || value2 == null) return false;
            if(value1 is int && value2 is int) return (int) value1<(int) value2;
			if(value1 is decimal) return ((decimal)value1)<(decimal.Parse(value2.ToString()));
			if(value1 is DateTime && value2 is DateTime) return ((DateTime) value1)< ((DateTime) value2);
			if(F.IsNumberType(value1)) return decimal.Parse( value1.ToString()) < decimal.Parse( value2.ToString());
            return false;
        }
        // So sánh nhỏ hơn hoặc bằng
        static public object SmallerEqual(object value1, object value2)
        {
            if (value1 == null || value2 == null) return false;
            if(value1 is int && value2 is int) return (int) value1<= (int) value2;
			if(value1 is decimal) return ((decimal)value1)<=(decimal.Parse(value2.ToString()));
			if(value1 is DateTime && value2 is DateTime) return ((DateTime) value1)<= ((DateTime) value2);
			if(F.IsNumberType(value1)) return decimal.Parse( value1.ToString()) <= decimal.Parse( value2.ToString());
            return false;
        }
        // Xoa (objs -val co the la object, list)
        static public object SetObj(object value1, object value2)
        {
            // An Obj left is always stored in F.Current. A null right detaches the Obj from its
            // parent's Childs and returns null; any other right value returns the Obj unchanged.
            if (value1 is Obj)
            {
                Obj obj = (Obj)value1;
                F.Current = (Obj)value1;
                if (value2 == null)
                {
                    Obj parent = obj.Parent;
                    if (parent != null) parent.Childs.Remove(obj);
                    return null;
                }
            }
            else if(value1 is ListDic)
            {
                ListDic list = (ListDic)value1;
				// An empty list is returned at once, so GetAt(0) below always has an element.
				if(list.Count()==0) return value1 ;
                if (value2 == null)
                {
                    // The list is cleared only when its first element has a parent, but Refresh
                    // runs in either case.
                    Obj obj = ((Obj)list.GetAt(0)).Parent;
                    if(obj!=null) list.Clear();
					list.Refresh();
                }
            }
            return value1;        
        }
        static public object ChangeNumber(Obj obj,string name,int number)
        {
            // The named value is changed through Add, so its type is kept: an int 4 with number -1
            // is stored and returned as int 3. Missing or non-numeric values are left unchanged
            // and returned as read.
            object value = obj.GetValue(name);
            if (value!=null && F.IsNumberType( value))
            {
                object n2 = Add(value, number);
                obj.SetValue(name, n2);
                return n2;
            }
            return value;
        }
        // Dịch trái
        static public object LeftShift(object number1, object number2)
        {
            // The count is parsed first. A count at or above the type width gives 0 instead of
            // C#'s masked shift, so 1 << 32 gives 0 rather than 1.
            int i = int.Parse(number2.ToString());
            if (number1 is int && i<32)
            {
                int i1 = (int)number1;
                return i1 << i;
            }
            if (number1 is long && i < 64)
            {
                long i1 = (long)number1;
                return  i1<<i;
            }
            return 0;
        }
        // Dich phải
        static public object RightShift(object number1, object number2)
        {
            // The shift is arithmetic and keeps the sign: -8 >> 1 gives -4. Counts at or above the
            // width give 0.
            int i = int.Parse(number2.ToString());
            if (number1 is int && i < 32)
            {
                int i1 = (int)number1;
                return i1 >> i;
            }
            if (number1 is long && i < 64)
            {
                long i1 = (long)number1;
                return i1 >> i;
            }
            return 0;
        }
		static public bool InList(object item, object[] list)
		{
			foreach(object o in list)
			{
				// Equal does the matching, so 5 is found in a list holding "5".
				if((bool)Equal(item, o)) return true;
			}
			return false;
		}
        static public bool InList(object item, Calnodex.LObj array)
        {
            // The LObj is copied to an array with ToArray and checked by the object[] overload.
            return InList(item, array.ToArray());
        }
		static public bool OnList(object item, object[] list)
		{
			foreach(object o in list)
			{
				// An item is on the list when its text is a case-insensitive substring of any
				// element's text: "ab" is on a list holding "xABy".
				if((bool) Contains(o,item)) return true;
			}
			return false;
		}
        static public bool OnList(object item, Calnodex.LObj array)
        {
            return OnList(item, array.ToArray());
        }
        /// <summary>
        /// Lấy ra các đối tượng trong list, sao cho thuộc tính giá trị thuộc keys
        /// </summary>
        static public Objs JoinList(Objs list, string name, object[] keys)
        {
            // Key texts from F.ToViewString go into a dictionary so each list item is tested by
            // lookup; repeated key texts are kept once.
            Dictionary<string, object> key = new Dictionary<string, object>();
            int i;
            string s;
            for (i = 0; i < keys.Length; i++)
            {
                s = F.ToViewString(keys[i]);
                if (!key.ContainsKey(s)) key.Add(s,keys[i]);
            }
            int n = list.Count;
            Objs r = new Objs();
            // Matching items keep their list order, and only the text of the value named by name
            // is compared.
            for (i = 0; i < n; i++)
            {
                Obj o = list[i];
                s = F.ToViewString(o.GetValue(name));
                if (key.ContainsKey(s)) r.AddObj(o);
            }
            return r;
        }
        static public Objs JoinExceptList(Objs list, string name, object[] keys)
        {
            // The complement of JoinList: items whose named value text is not among the keys are
            // kept. With an empty keys array, every item is copied into the new Objs.
            Dictionary<string, object> key = new Dictionary<string,object>();
            int i;
            string s;
            for (i = 0; i < keys.Length; i++)
            {
                s = F.ToViewString(keys[i]);
                if (!key.ContainsKey(s)) key.Add(s, keys[i]);
            }
            int n = list.Count;
            Objs r = new Objs();
            for (i = 0; i < n; i++)
            {
                Obj o = list[i];
                s = F.ToViewString(o.GetValue(name));
                if (key.ContainsKey(s)==false) r.AddObj(o);
            }
            return r;
        }
    }
}
