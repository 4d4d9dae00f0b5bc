using Lucene.Net.Support;
using System;
using System.Collections.Concurrent;

namespace Lucene.Net.Extensibility
{
    /// <summary>
    /// Commands that another part of the module serves.
    /// </summary>
    public enum ExtensibleCommand
    {
        Spatial,
        Facet
    }

    /// <summary>
    /// Runs an operation of a command that another part serves.
    /// </summary>
    public interface IExtensibleCommandProcessor
    {
        T ProcessOperation<T>(Operation operation);
    }

    /// <summary>
    /// Loads, once, the processor of the part that serves a command.
    /// </summary>
    public class ExtensibleCommandManager
    {
        public static readonly ExtensibleCommandManager Instance = new ExtensibleCommandManager();

        private readonly ConcurrentDictionary<ExtensibleCommand, Lazy<IExtensibleCommandProcessor>> _processors = new ConcurrentDictionary<ExtensibleCommand, Lazy<IExtensibleCommandProcessor>>();

        private ExtensibleCommandManager()
        {
        }

        public IExtensibleCommandProcessor Get(ExtensibleCommand command)
        {
            return _processors.GetOrAdd(command, c => new Lazy<IExtensibleCommandProcessor>(() => Load(c))).Value;
        }

        private static IExtensibleCommandProcessor Load(ExtensibleCommand command)
        {
            string typeName = command == ExtensibleCommand.Spatial
                ? "Lucene.Net.Spatial.SpatialCommandProcessor, LuceneNetSpatial"
                : "Lucene.Net.Facet.FacetCommandProcessor, LuceneNetFacet";
            return (IExtensibleCommandProcessor)Activator.CreateInstance(Type.GetType(typeName, true));
        }
    }
}
