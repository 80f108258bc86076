/*
 * Compares enum values by the int that EnumInt32ToInt.Convert gives for each, and uses that same
 * int as the hash, so equal values always hash alike.
 */
using System;
using System.Collections.Generic;

namespace calrivio
{
    public class EnumEqualityComparer<TEnum> : IEqualityComparer<TEnum> where TEnum : struct
    {
        private static EnumEqualityComparer<TEnum> defaultComparer;

        public static EnumEqualityComparer<TEnum> Default
        {
            get
            {
                // Created lazily without locking. Concurrent first calls may build separate
                // instances, which behave the same because none holds any state.
                if (defaultComparer == null)
                {
                    defaultComparer = new EnumEqualityComparer<TEnum>();
                }
                return defaultComparer;
            }
        }

        private EnumEqualityComparer() {}

        private int ToInt(TEnum en)
        {
            return EnumInt32ToInt.Convert<TEnum>(en);
        }

        public bool Equals(TEnum firstEnum, TEnum secondEnum)
        {
            return ToInt(firstEnum) == ToInt(secondEnum);
        }

        public int GetHashCode(TEnum firstEnum)
        {
            return ToInt(firstEnum);
        }
    }
}
