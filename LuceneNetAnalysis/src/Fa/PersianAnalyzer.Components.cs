using Lucene.Net.Analysis.Ar;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Standard;
using System.IO;
using Version = Lucene.Net.Util.LuceneVersion;

namespace Lucene.Net.Analysis.Fa
{
    public sealed partial class PersianAnalyzer
    {
        /// <summary>
        /// File with the default Persian stop words, embedded beside this class.
        /// </summary>
        public const string DEFAULT_STOPWORD_FILE = "stopwords.txt";

        /// <summary>
        /// Builds an analyzer with the default stop words.
        /// </summary>
        public PersianAnalyzer(Version matchVersion)
            : base(matchVersion, DefaultSetHolder.DEFAULT_STOP_SET)
        {
        }

        protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
        {
            Tokenizer source = new StandardTokenizer(m_matchVersion, reader);
            TokenStream result = new LowerCaseFilter(m_matchVersion, source);
            result = new ArabicNormalizationFilter(result);
            result = new PersianNormalizationFilter(result);
            result = new StopFilter(m_matchVersion, result, m_stopwords);
            return new TokenStreamComponents(source, result);
        }
    }
}
