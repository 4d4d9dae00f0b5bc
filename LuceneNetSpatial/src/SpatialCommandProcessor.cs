/*
 * Turns each SpatialDocument's shapes into indexable fields through the given SpatialStrategy and
 * joins them with the document's existing fields. ProcessOperation chooses the single-document or
 * multiple-document path by method name, and both paths go through AddSpatialFieldsToDocument. The
 * caller's T must fit the returned value, or the cast throws.
 */
using Lucene.Net.Documents;
using Lucene.Net.Extensibility;
using Lucene.Net.Index;
using Lucene.Net.Support;
using Spatial4n.Core.Shapes;
using System.Collections.Generic;
using System.Linq;

namespace Lucene.Net.Spatial
{
    public class SpatialCommandProcessor : IExtensibleCommandProcessor
    {
        public T ProcessOperation<T>(Operation operation)
        {
            var methodName = operation.Method;
            object[] parameterValues = operation.Arguments;

            switch (methodName)
            {
                case "WriteSpatialDocumentToIndex":
                    // Both arguments are cast with as, so a wrong type becomes null.
                    // ProcessSingleDocument then throws when it reads Shapes.
                    return ProcessSingleDocument<T>(parameterValues[0] as SpatialDocument, parameterValues[1] as SpatialStrategy);
                case "WriteSpatialDocumentsToIndex":
                    return ProcessMultipleDocuments<T>(parameterValues[0] as IEnumerable<SpatialDocument>, parameterValues[1] as SpatialStrategy);
            }
            // An unrecognized method name yields default(T), which is null for reference types.
            return default(T);
        }

        public T ProcessSingleDocument<T>(SpatialDocument spatialDocument, SpatialStrategy strategy)
        {
            IEnumerable<IShape> shapes = spatialDocument.Shapes;
            IEnumerable<IIndexableField> document = spatialDocument.Document;

            return (T)AddSpatialFieldsToDocument(document, strategy, shapes);
        }

        public T ProcessMultipleDocuments<T>(IEnumerable<SpatialDocument> spatialDocuments, SpatialStrategy strategy)
        {
            IList<IEnumerable<IIndexableField>> documents = new List<IEnumerable<IIndexableField>>();
            foreach (SpatialDocument doc in spatialDocuments)
            {
                var document = AddSpatialFieldsToDocument(doc.Document, strategy, doc.Shapes);
                documents.Add(document);
            }

            // T must be a type a List of field sequences can be cast to, such as
            // IList<IEnumerable<IIndexableField>>, otherwise an InvalidCastException is thrown.
            return (T)documents;
        }

        private IEnumerable<IIndexableField> AddSpatialFieldsToDocument(IEnumerable<IIndexableField> document, SpatialStrategy strategy, IEnumerable<IShape> shapes)
        {
            List<IIndexableField> spatialFields = GetIndexableFields(strategy, shapes);

            // A Document gains the fields directly, so the caller's object is changed.
            if (document is Document doc)
            {
                // Update the Document object in place
                foreach (IIndexableField field in spatialFields)
                    doc.Add(field);
                return doc;
            }
            else
            {
                // Concat is deferred. The original sequence is left untouched, and the spatial
                // fields appear only when the result is enumerated.
                return document.Concat(spatialFields);
            }
        }

        private List<IIndexableField> GetIndexableFields(SpatialStrategy strategy, IEnumerable<IShape> shapes)
        {
            List<IIndexableField> spatialFields = new List<IIndexableField>();
            foreach (IShape shape in shapes)
            {
                // Null shapes are skipped, so a document whose shapes are all null gets no spatial
                // fields.
                if (shape is null)
                    continue;

                spatialFields.AddRange(strategy.CreateIndexableFields(shape));
            }

            return spatialFields;
        }
    }
}
