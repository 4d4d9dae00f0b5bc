namespace Lucene.Net.Store
{
    /// <summary>
    /// Told before and after an index or one of its files is deleted.
    /// </summary>
    public interface IDirectoryEventListener
    {
        void OnBeforeDirectoryDelete(string name);
        void OnAfterDirectoryDelete(string name);
    }
}
