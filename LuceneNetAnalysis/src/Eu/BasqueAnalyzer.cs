using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;
using Lucene.Net.Util.Fst;
using System;
using System.IO;
using Version = Lucene.Net.Util.LuceneVersion;

namespace Lucene.Net.Analysis.Eu
{
    /// <summary>
    /// <see cref="Analyzer"/> for Basque.
    /// </summary>
    public sealed partial class BasqueAnalyzer : StopwordAnalyzerBase
    {
        private class DefaultSetHolder
        {
            internal static readonly CharArraySet DEFAULT_STOP_SET;

            /// <summary>
            /// A failure here is cached by the runtime; every later read of DEFAULT_STOP_SET
            /// rethrows TypeInitializationException.
            /// </summary>
            static DefaultSetHolder()
            {
                try
                {
                    // Case-sensitive set built from the bundled resource, skipping lines that
                    // start with "#".
                    DEFAULT_STOP_SET = LoadStopwordSet(false,
                        typeof(BasqueAnalyzer), DEFAULT_STOPWORD_FILE, "#");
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
