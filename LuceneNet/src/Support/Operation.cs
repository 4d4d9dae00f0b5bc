using Alachisoft.NCache.Common.Module;
using System;

namespace Lucene.Net.Support
{
    /// <summary>
    /// A call to run on the index: the method's name, its overload and arguments, and once it has
    /// run, whether it succeeded or the error it raised.
    /// </summary>
    public class Operation
    {
        public string Method { get; set; }
        public int Overload { get; set; }
        public object[] Arguments { get; set; }
        public ModuleOperationContext OperationContext { get; set; }
        public bool IsSuccessfull { get; set; }
        public bool IsCompleted { get; set; }
        public Exception Error { get; set; }
    }
}
