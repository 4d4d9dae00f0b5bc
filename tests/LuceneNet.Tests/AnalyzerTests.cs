/*
 * Checks that each language analyzer turns a sample sentence into an exact ordered list of terms,
 * and that the Persian analyzer's default stop set matches the stop-word file embedded in its
 * assembly. Rows from Sentences feed the theory. Each row's token stream is consumed in the order
 * Lucene requires: Reset, IncrementToken until false, End, then Dispose.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Util;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class AnalyzerTests
{
    /// <summary>
    /// One version constant is shared by every analyzer constructed here.
    /// </summary>
    const LuceneVersion Version = LuceneVersion.LUCENE_48;

    /// <summary>
    /// Each row holds an analyzer, the sentence it reads and the terms expected in order. Stop
    /// words and stemming are what make the expected lists shorter and different from the input
    /// words.
    /// </summary>
    public static IEnumerable<object[]> Sentences()
    {
        yield return new object[] { new Lucene.Net.Analysis.En.EnglishAnalyzer(Version), "The foxes are running into the woods", new[] { "fox", "run", "wood" } };
        yield return new object[] { new Lucene.Net.Analysis.Es.SpanishAnalyzer(Version), "Los niños juegan en el parque", new[] { "niñ", "juegan", "parqu" } };
        yield return new object[] { new Lucene.Net.Analysis.Fi.FinnishAnalyzer(Version), "Kissat ja koirat ovat talossa", new[] { "kis", "koira", "talo" } };
        yield return new object[] { new Lucene.Net.Analysis.Eu.BasqueAnalyzer(Version), "Etxeak eta mendiak ederrak dira", new[] { "etxe", "mendi", "ederr" } };
        yield return new object[] { new Lucene.Net.Analysis.Fa.PersianAnalyzer(Version), "\u06A9\u062A\u0627\u0628 \u062F\u0631 \u06A9\u062A\u0627\u0628\u062E\u0627\u0646\u0647 \u0627\u0633\u062A", new[] { "\u0643\u062A\u0627\u0628", "\u0643\u062A\u0627\u0628\u062E\u0627\u0646\u0647" } };
        yield return new object[] { new Lucene.Net.Analysis.Ckb.SoraniAnalyzer(Version), "کتابەکان لە ماڵ", new[] { "کتاب", "ماڵ" } };
        yield return new object[] { new Lucene.Net.Analysis.Cjk.CJKAnalyzer(Version), "我的中文书", new[] { "我", "中文", "文书" } };
    }

    [Theory]
    [MemberData(nameof(Sentences))]
    public void EachAnalyzerDropsStopWordsAndNormalizesItsLanguage(Analyzer analyzer, string sentence, string[] expected)
    {
        var terms = new List<string>();
        using (TokenStream stream = analyzer.GetTokenStream("body", sentence))
        {
            // The attribute is one shared instance that each IncrementToken overwrites, so its
            // text has to be copied out on every step.
            var term = stream.AddAttribute<ICharTermAttribute>();
            // Reset must come before the first IncrementToken, and End after the last one.
            stream.Reset();
            while (stream.IncrementToken())
                terms.Add(term.ToString());
            stream.End();
        }

        // Assert.Equal on sequences compares both the order and the length of the terms.
        Assert.Equal(expected, terms);
    }

    [Fact]
    public void TheDefaultStopSetComesFromTheEmbeddedResource()
    {
        var analyzer = new Lucene.Net.Analysis.Fa.PersianAnalyzer(Version);
        using var resource = typeof(Lucene.Net.Analysis.Fa.PersianAnalyzer).Assembly.GetManifestResourceStream("Lucene.Net.Analysis.Fa.stopwords.txt");
        // Splits only on '\n' and drops empty lines and lines starting with '#'. What remains
        // should be exactly the stop words.
        var words = new StreamReader(resource).ReadToEnd().Split('\n').Where(line => line.Length > 0 && !line.StartsWith("#")).ToList();

        // The matching count and the membership check together show that the default set holds the
        // file's words and nothing besides.
        Assert.Equal(words.Count, analyzer.StopwordSet.Count);
        Assert.All(words, word => Assert.True(analyzer.StopwordSet.Contains(word), word));
    }
}
