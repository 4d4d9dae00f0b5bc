using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;
using System;
using System.IO;
using Version = Lucene.Net.Util.LuceneVersion;

namespace Lucene.Net.Analysis.Cjk
{
    /// <summary>
    /// <see cref="Analyzer"/> for Chinese, Japanese, and Korean, which indexes bigrams.
    /// <para/>
    /// This analyzer generates bigram terms, which are overlapping groups of two adjacent
    /// Han, Hiragana, Katakana, or Hangul characters.
    /// </summary>
    public sealed partial class CJKAnalyzer : StopwordAnalyzerBase
    {
        /// <summary>
        /// Nested holder so the stop list loads on first access to DEFAULT_STOP_SET rather than
        /// when CJKAnalyzer initializes.
        /// </summary>
        private class DefaultSetHolder
        {
            public static readonly CharArraySet DEFAULT_STOP_SET;

            static DefaultSetHolder()
            {
                try
                {
                    // Case-sensitive set; "#" lines are comments. A throw here leaves
                    // DefaultSetHolder unusable: every later access raises
                    // TypeInitializationException.
                    DEFAULT_STOP_SET = LoadStopwordSet(false,
                        typeof(CJKAnalyzer), DEFAULT_STOPWORD_FILE, "#");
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
