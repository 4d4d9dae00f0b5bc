using Lucene.Net.Analysis.Ar;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;
using System;
using System.IO;
using Version = Lucene.Net.Util.LuceneVersion;

namespace Lucene.Net.Analysis.Fa
{
    /// <summary>
    /// <see cref="Analyzer"/> for Persian.
    /// </summary>
    public sealed partial class PersianAnalyzer : StopwordAnalyzerBase
    {
        /// <summary>
        /// Loaded lazily: the static constructor runs only when DEFAULT_STOP_SET is first read.
        /// </summary>
        private class DefaultSetHolder
        {
            internal static readonly CharArraySet DEFAULT_STOP_SET;

            /// <summary>
            /// If this throws, the runtime reports TypeInitializationException on that access and
            /// on every later one.
            /// </summary>
            static DefaultSetHolder()
            {
                try
                {
                    DEFAULT_STOP_SET = LoadStopwordSet(false,
                        typeof(PersianAnalyzer), DEFAULT_STOPWORD_FILE, "#");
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
