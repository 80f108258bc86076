/*
 * Formats a format string with one to three int or string arguments through ZString and returns an
 * ordinary string. Every overload follows the same steps: it opens a ZString.Block scope, calls
 * ZString.Format with the arguments in parameter order, and calls Intern on the result before the
 * using block ends. The overloads differ only in the count and types of their arguments, and
 * together they cover every int and string combination for one, two and three arguments.
 */
using enum2int;

namespace calrivio
{
    public class ZStringEx
    {
        public static string CachedFormat(string format, int p)
        {
            string result;

            // Intern runs while the block is still open, and only its string result is used after
            // the block is disposed.
            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p);
                result = retFormat.Intern();
            }

            return result;
        }

        public static string CachedFormat(string format, string p)
        {
            string result;

            // Same steps as the int version, with a string as the only argument.
            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p);
                result = retFormat.Intern();
            }

            return result;
        }

        public static string CachedFormat(string format, int p, int p1)
        {
            string result;

            // The two-argument overloads pass p, then p1; four overloads cover int and string in
            // every order.
            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p, p1);
                result = retFormat.Intern();
            }

            return result;
        }

        public static string CachedFormat(string format, string p, int p1)
        {
            string result;

            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p, p1);
                result = retFormat.Intern();
            }

            return result;
        }

        public static string CachedFormat(string format, int p, string p1)
        {
            string result;

            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p, p1);
                result = retFormat.Intern();
            }

            return result;
        }

        public static string CachedFormat(string format, string p, string p1)
        {
            string result;

            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p, p1);
                result = retFormat.Intern();
            }

            return result;
        }

        public static string CachedFormat(string format, int p, int p1, int p2)
        {
            string result;

            // The three-argument overloads pass p, p1 and p2 in that order; eight overloads cover
            // every mix of int and string.
            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p, p1, p2);
                result = retFormat.Intern();
            }

            return result;
        }

        public static string CachedFormat(string format, string p, int p1, int p2)
        {
            string result;

            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p, p1, p2);
                result = retFormat.Intern();
            }

            return result;
        }        

        public static string CachedFormat(string format, int p, string p1, int p2)
        {
            string result;

            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p, p1, p2);
                result = retFormat.Intern();
            }

            return result;
        }

        public static string CachedFormat(string format, int p, int p1, string p2)
        {
            string result;

            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p, p1, p2);
                result = retFormat.Intern();
            }

            return result;
        }

        public static string CachedFormat(string format, string p, string p1, int p2)
        {
            string result;

            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p, p1, p2);
                result = retFormat.Intern();
            }

            return result;
        }

        public static string CachedFormat(string format, string p, int p1, string p2)
        {
            string result;

            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p, p1, p2);
                result = retFormat.Intern();
            }

            return result;
        }

        public static string CachedFormat(string format, int p, string p1, string p2)
        {
            string result;

            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p, p1, p2);
                result = retFormat.Intern();
            }

            return result;
        }

        public static string CachedFormat(string format, string p, string p1, string p2)
        {
            string result;

            // All-string variant of the three-argument form, with the same block and Intern steps.
            using (ZString.Block())
            {
                ZString retFormat = ZString.Format(format, p, p1, p2);
                result = retFormat.Intern();
            }

            return result;
        }
    }
}
