/*
 * ProcessOperation dispatches on the operation's method name. arguments[0] holds the document or
 * the sequence of documents, arguments[1] the FacetsConfig and arguments[2] the taxonomy writer.
 * Any other method name returns default(T).
 */
using Lucene.Net.Documents;
using Lucene.Net.Extensibility;
using Lucene.Net.Facet.Taxonomy;
using Lucene.Net.Index;
using Lucene.Net.Support;
using System.Collections.Generic;
using System.Linq;

namespace Lucene.Net.Facet
{
    /// <summary>
    /// Builds taxonomy documents into the documents to index: the arguments are the document or
    /// documents, the FacetsConfig and the taxonomy writer.
    /// </summary>
    public class FacetCommandProcessor : IExtensibleCommandProcessor
    {
        public T ProcessOperation<T>(Operation operation)
        {
            object[] arguments = operation.Arguments;
            switch (operation.Method)
            {
                case "AddTaxonomyDocument":
                    // The cast goes through object, so T must be Document or one of its base
                    // types, else it throws InvalidCastException.
                    return (T)(object)Build(arguments, (Document)arguments[0]);
                case "AddTaxonomyDocuments":
                    var documents = (IEnumerable<IEnumerable<IIndexableField>>)arguments[0];
                    // Every item must really be a Document. ToList builds all the documents before
                    // returning, so the taxonomy writer sees each of them during the call.
                    return (T)(object)documents.Select(document => (IEnumerable<IIndexableField>)Build(arguments, (Document)document)).ToList();
            }
            return default(T);
        }

        private static Document Build(object[] arguments, Document document)
        {
            // FacetsConfig.Build turns the facet fields into indexable fields and adds any new
            // categories to the taxonomy writer. It returns a new document.
            return ((FacetsConfig)arguments[1]).Build((ITaxonomyWriter)arguments[2], document);
        }
    }
}
