/*
 * Sends the manager's directory-level calls (listing files, file length, creating and opening
 * files, the lock ID and the text form) to the lead bucket's directory. Every call looks that
 * directory up again through GetAndCreateDirectory, so these calls need at least one permanent
 * local bucket.
 */
namespace Lucene.Net.Store
{
    internal partial class DirectoryManager
    {
        /// <summary>
        /// The directory of the lead bucket, the first permanent local bucket.
        /// </summary>
        private Directory LeadDirectory
        {
            // The lead bucket is taken to be entry 0 of PermanentLocalBucketIds. The directory is
            // looked up on each access and not cached here, so these calls follow whatever that
            // list holds at the time of the call.
            get { return GetAndCreateDirectory(PermanentLocalBucketIds[0]); }
        }

        internal string[] ListAll()
        {
            return LeadDirectory.ListAll();
        }

        internal long FileLength(string name)
        {
            return LeadDirectory.FileLength(name);
        }

        internal IndexOutput CreateOutput(string name, IOContext context)
        {
            return LeadDirectory.CreateOutput(name, context);
        }

        internal IndexInput OpenInput(string name, IOContext context)
        {
            return LeadDirectory.OpenInput(name, context);
        }

        internal string GetLockID()
        {
            return LeadDirectory.GetLockID();
        }

        public override string ToString()
        {
            return LeadDirectory.ToString();
        }
    }
}
