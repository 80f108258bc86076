/*
 * Applies and reverses byte-level encryption steps chosen by a bit mask. g_cryptFuncTable lists
 * the steps: a substitution through fixed 256-byte tables under bit 0x02, and StringHash.makeMap
 * under bit 0x04, used in both directions. Slots from index 4 are left for steps added by
 * registerCrypt. encrypt runs, in table order, every step whose bits are all set in the mask, and
 * decrypt runs them in reverse. Both rewrite the buffer in place through the ref parameter.
 */
using System;

namespace calrivio.FileSystem
{
    public class Encrypt
    {
        #region keymap
        // Placeholder substitution tables (256 bytes each, decode_buf the inverse of encode_buf).
        private static readonly byte[] encode_buf = new byte[256];
        private static readonly byte[] decode_buf = new byte[256];
        #endregion
        
        
        #region encode_map & decode_map
        /// <summary>
        /// The key is not used, so the substitution is the same for every key; only the first len
        /// bytes change.
        /// </summary>
        private static bool encode_map(ref byte[] buf, UInt32 len, UInt32 key)
        {
            for (Int32 i = 0; i < len; i++)
                buf[i] = encode_buf[buf[i]];

            return true;
        }

        private static bool decode_map(ref byte[] buf, UInt32 len, UInt32 key)
        {
            for (Int32 i = 0; i < len; i++)
                buf[i] = decode_buf[buf[i]];

            return true;
        }
        #endregion

        #region encrypt decrypt
        public static bool encrypt(ref byte[] buffer, UInt32 size, UInt32 key, UInt32 mask)
        {
            if (buffer == null || size == 0)
                return false;
            if (mask == 0)
                return true;
            bool bMatched = false;
            // Slot 0 is skipped. A slot with mask 0 passes the test for any mask and counts as
            // matched though it runs nothing, so while slots 3 to 7 are empty any nonzero mask
            // returns true. Example: mask 0x06 runs encode_map, then makeMap.
            for (Int32 i = 1; i < g_cryptFuncTable.Length; ++i)
            {
                if ((mask & g_cryptFuncTable[i].mask) == g_cryptFuncTable[i].mask)
                {
                    bMatched = true;
                    CRYPT_FUNS encryptFuns = g_cryptFuncTable[i].encrypt;
                    if (encryptFuns != null && !encryptFuns(ref buffer, size, key))
                        return false;
                }
            }
            return bMatched;

        }

        /// <summary>
        /// Runs the steps in the reverse of encrypt's order, so the last step applied is undone
        /// first.
        /// </summary>
        public static bool decrypt(ref byte[] buffer, UInt32 size, UInt32 key, UInt32 mask)
        {
            if (buffer == null || size == 0)
                return false;
            if (mask == 0)
                return true;

            bool bMatched = false;
            for (Int32 i = g_cryptFuncTable.Length - 1; i >= 1; --i)
            {
                if ((mask & g_cryptFuncTable[i].mask) == g_cryptFuncTable[i].mask)
                {
                    bMatched = true;
                    CRYPT_FUNS decryptFuns = g_cryptFuncTable[i].decrypt;
                    if (decryptFuns != null && !decryptFuns(ref buffer, size, key))
                        return false;
                }
            }
            return bMatched;

        }
        #endregion
        private const UInt32 CRYPT_TYPE_MAP = 0x02;
        private const UInt32 CRYPT_TYPE_XOR = 0x04;

        /// <summary>
        /// User slots start at index 4; CRYPT_TYPE_USER_MASK is 0x0F &lt;&lt; 4 = 0xF0, the bits
        /// that slots 4 to 7 receive.
        /// </summary>
        private const UInt32 CRYPT_TYPE_USER_INDEX = 0x04;
        private const UInt32 CRYPT_TYPE_USER_MASK = (0x0F << (Int32)CRYPT_TYPE_USER_INDEX);
       
        static CryptFunsTable[] g_cryptFuncTable = {
                new CryptFunsTable{mask = 0, encrypt = null, decrypt = null},
                new CryptFunsTable{mask = CRYPT_TYPE_MAP, encrypt = encode_map, decrypt=decode_map},
                new CryptFunsTable{mask = CRYPT_TYPE_XOR, encrypt = StringHash.makeMap, decrypt = StringHash.makeMap},
                new CryptFunsTable{mask = 0, encrypt = null, decrypt = null},
                new CryptFunsTable{mask = 0, encrypt = null, decrypt = null},
                new CryptFunsTable{mask = 0, encrypt = null, decrypt = null},
                new CryptFunsTable{mask = 0, encrypt = null, decrypt = null},
                new CryptFunsTable{mask = 0, encrypt = null, decrypt = null},
        };
        #region other function

        /// <summary>
        /// Fills the first free slot from index 4 and gives it the bit 1 &lt;&lt; index, for
        /// example 0x10 for slot 4 or 0x80 for slot 7. It returns that bit, 0 when either function
        /// is null, and -1 when slots 4 to 7 are all taken.
        /// </summary>
        private static Int32 registerCrypt(CRYPT_FUNS encryptFuns, CRYPT_FUNS decryptFuns)
        {
            if (encryptFuns == null || decryptFuns == null)
                return 0;

            for (Int32 i = (Int32)CRYPT_TYPE_USER_INDEX; i < g_cryptFuncTable.Length; ++i)
            {
                if (g_cryptFuncTable[i].encrypt == null
                    && g_cryptFuncTable[i].decrypt == null)
                {
                    g_cryptFuncTable[i].mask = (UInt32)1 << i;
                    g_cryptFuncTable[i].encrypt = encryptFuns;
                    g_cryptFuncTable[i].decrypt = decryptFuns;

                    return (Int32)g_cryptFuncTable[i].mask;
                }
            }
            return -1;
        }

        private static bool unregisterCrypt(UInt32 mask)
        {
            // Bits outside 0xF0 are dropped, so the built-in steps cannot be removed; every user
            // slot whose bit is in the mask is cleared, and true is returned even when none
            // matched.
            mask &= CRYPT_TYPE_USER_MASK;
            if (mask == 0) { return false; }
            for (Int32 i = (Int32)CRYPT_TYPE_USER_INDEX; i < g_cryptFuncTable.Length; ++i)
            {
                if ((mask & g_cryptFuncTable[i].mask) == g_cryptFuncTable[i].mask)
                {
                    g_cryptFuncTable[i].mask = 0;
                    g_cryptFuncTable[i].encrypt = null;
                    g_cryptFuncTable[i].decrypt = null;
                }
            }
            return true;
        }

        private static Int32 getCryptCount()
        {
            // Starts at 1 for slot 0 and adds each later slot that holds a function, so the table
            // as declared gives 3.
            Int32 count = 1;
            for (Int32 i = 1; i < g_cryptFuncTable.Length; ++i)
            {
                if (g_cryptFuncTable[i].encrypt != null
                    || g_cryptFuncTable[i].decrypt != null)
                    count++;
            }
            return count;
        }
        #endregion
    }
}
