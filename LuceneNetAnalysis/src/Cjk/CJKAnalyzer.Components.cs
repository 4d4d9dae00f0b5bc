using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Standard;
using System.IO;
using Version = Lucene.Net.Util.LuceneVersion;

namespace Lucene.Net.Analysis.Cjk
{
    public sealed partial class CJKAnalyzer
    {
        /// <summary>
        /// File with the default Chinese, Japanese and Korean stop words, embedded beside this class.
        /// </summary>
        public const string DEFAULT_STOPWORD_FILE = "stopwords.txt";

        /// <summary>
        /// Builds an analyzer with the default stop words.
        /// </summary>
        public CJKAnalyzer(Version matchVersion)
            : base(matchVersion, DefaultSetHolder.DEFAULT_STOP_SET)
        {
        }

        protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
        {
            Tokenizer source = new StandardTokenizer(m_matchVersion, reader);
            TokenStream result = new CJKWidthFilter(source);
            result = new LowerCaseFilter(m_matchVersion, result);
            result = new StopFilter(m_matchVersion, result, m_stopwords);
            result = new CJKBigramFilter(result);
            return new TokenStreamComponents(source, result);
        }
    }
}
