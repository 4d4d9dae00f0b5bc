/*
 * Shares process-wide settings through mutable public static fields, with no locking in this code.
 */
using System;
namespace Lucene
{
    [System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    public class LuceneGlobalSettings
    {
        public static Boolean DISABLE_OBTAIN = true;
        public static String LOG_ERROR = "";
        public static Boolean LOCKErrorAlreadyOccured = false;

        /// <summary>
        /// Clears the error text and the lock-error flag but leaves DISABLE_OBTAIN as it was.
        /// </summary>
        public static void Init()
        {
            LOG_ERROR = "";
            LOCKErrorAlreadyOccured = false;
        }
    }
}
