namespace Lucene.Net.Store
{
    /// <summary>
    /// Status bits of a bucket's directory, kept in its StatusLatch.
    /// </summary>
    public static class DirectoryStatus
    {
        public const byte None = 0;
        public const byte Functional = 1;
        public const byte DoNotDispose = 2;
        public const byte Remove = 4;
    }
}
