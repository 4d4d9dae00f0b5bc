using Lucene.Net.Analysis.Snowball;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;
using System.IO;
using Version = Lucene.Net.Util.LuceneVersion;

namespace Lucene.Net.Analysis.Fi
{
    /// <summary>
    /// <see cref="Analyzer"/> for Finnish.
    /// </summary>
    public sealed partial class FinnishAnalyzer : StopwordAnalyzerBase
    {
        /// <summary>
        /// Nested holder defers reading the stop list until DEFAULT_STOP_SET is first accessed.
        /// </summary>
        private class DefaultSetHolder
        {
            internal static readonly CharArraySet DEFAULT_STOP_SET;

            static DefaultSetHolder()
            {
                try
                {
                    // ignoreCase is false, so matching is case-sensitive; "#" marks comment lines
                    // in the resource.
                    DEFAULT_STOP_SET = LoadStopwordSet(false,
                        typeof(FinnishAnalyzer), DEFAULT_STOPWORD_FILE, "#");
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
