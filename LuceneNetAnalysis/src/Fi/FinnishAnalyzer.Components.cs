/*
 * Builds the Finnish analyzer's token chain: standard tokenizing and filtering, then lower-casing,
 * stop-word removal and Snowball stemming with a Finnish stemmer.
 */
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Snowball;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Tartarus.Snowball.Ext;
using System.IO;
using Version = Lucene.Net.Util.LuceneVersion;

namespace Lucene.Net.Analysis.Fi
{
    public sealed partial class FinnishAnalyzer
    {
        /// <summary>
        /// File with the default Finnish stop words, embedded beside this class.
        /// </summary>
        public const string DEFAULT_STOPWORD_FILE = "stopwords.txt";

        /// <summary>
        /// Builds an analyzer with the default stop words.
        /// </summary>
        public FinnishAnalyzer(Version matchVersion)
            : base(matchVersion, DefaultSetHolder.DEFAULT_STOP_SET)
        {
        }

        /// <summary>
        /// Order matters here: lower-casing runs before the StopFilter, so words are compared with
        /// m_stopwords in lower case, and stemming runs after it, so stop words are matched before
        /// they are stemmed.
        /// </summary>
        protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
        {
            Tokenizer source = new StandardTokenizer(m_matchVersion, reader);
            TokenStream result = new StandardFilter(m_matchVersion, source);
            result = new LowerCaseFilter(m_matchVersion, result);
            result = new StopFilter(m_matchVersion, result, m_stopwords);
            // The tokenizer, not the final filter, is passed on as the source, since it is the
            // stage that reads the text.
            result = new SnowballFilter(result, new FinnishStemmer());
            return new TokenStreamComponents(source, result);
        }
    }
}
