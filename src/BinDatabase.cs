/*
 * Declares a serializable type that holds one public integer field.
 */
using System;

namespace calrivio
{
    [Serializable]
    public class BinDatabase
    {
        public int szName;
    }
}
