using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;
using System.IO;
using Version = Lucene.Net.Util.LuceneVersion;

namespace Lucene.Net.Analysis.En
{
    /// <summary>
    /// <see cref="Analyzer"/> for English.
    /// </summary>
    public sealed partial class EnglishAnalyzer : StopwordAnalyzerBase
    {
        private class DefaultSetHolder
        {
            internal static readonly CharArraySet DEFAULT_STOP_SET;

            /// <summary>
            /// Runs once, on first access; readers see the set only after loading completes.
            /// </summary>
            static DefaultSetHolder()
            {
                try
                {
                    // The IOException is kept as the inner exception so the cause of a missing
                    // resource stays visible.
                    DEFAULT_STOP_SET = LoadStopwordSet(false,
                        typeof(EnglishAnalyzer), DEFAULT_STOPWORD_FILE, "#");
                }
                catch (IOException ex)
                {
                    // default set should always be present as it is part of the
                    // distribution (JAR)
                    throw new LuceneException("Unable to load default stopword set", ex);
                }
            }
        }
    }
}
