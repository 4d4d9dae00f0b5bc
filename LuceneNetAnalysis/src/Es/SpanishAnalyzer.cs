using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;
using System;
using System.IO;
using Version = Lucene.Net.Util.LuceneVersion;

namespace Lucene.Net.Analysis.Es
{
    /// <summary>
    /// <see cref="Analyzer"/> for Spanish.
    /// </summary>
    public sealed partial class SpanishAnalyzer : StopwordAnalyzerBase
    {
        /// <summary>
        /// Holding the set in a nested class keeps the resource read out of SpanishAnalyzer's own
        /// type initialization.
        /// </summary>
        private class DefaultSetHolder
        {
            internal static readonly CharArraySet DEFAULT_STOP_SET;

            static DefaultSetHolder()
            {
                try
                {
                    // false keeps matching case-sensitive; "#" starts comment lines.
                    DEFAULT_STOP_SET = LoadStopwordSet(false,
                        typeof(SpanishAnalyzer), DEFAULT_STOPWORD_FILE, "#");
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
