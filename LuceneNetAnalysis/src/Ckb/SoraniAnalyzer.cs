using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;
using System;
using System.IO;
using Version = Lucene.Net.Util.LuceneVersion;

namespace Lucene.Net.Analysis.Ckb
{
    /// <summary>
    /// <see cref="Analyzer"/> for Sorani Kurdish.
    /// </summary>
    public sealed partial class SoraniAnalyzer : StopwordAnalyzerBase
    {
        /// <summary>
        /// The static constructor runs on first use of DEFAULT_STOP_SET, so the resource is read
        /// only when the default set is needed.
        /// </summary>
        private class DefaultSetHolder
        {
            internal static readonly CharArraySet DEFAULT_STOP_SET;

            static DefaultSetHolder()
            {
                try
                {
                    // Case-sensitive set; "#" marks comment lines.
                    DEFAULT_STOP_SET = LoadStopwordSet(false,
                        typeof(SoraniAnalyzer), DEFAULT_STOPWORD_FILE, "#");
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
