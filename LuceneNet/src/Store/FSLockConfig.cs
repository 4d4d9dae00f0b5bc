/*
 * Keeps one process-wide lock directory path in a static field, read and replaced through a static
 * property.
 */
namespace Lucene.Net.Store
{
    public class FSLockConfig
    {
        /// <summary>
        /// Stays null until the setter assigns a value.
        /// </summary>
        static string lockDirectory = null;

        public FSLockConfig()
        {

        }

        public static string LockDirectory
        {
            get
            {
                return lockDirectory;
            }
            set
            {
                lockDirectory = value;
            }
        }
    }
}
