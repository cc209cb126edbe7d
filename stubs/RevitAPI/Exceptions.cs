// Stand-in for Revit's API (RevitAPI.dll: the exceptions it throws and the attributes add-in
// commands carry), written for running the add-in on this machine, where Revit cannot be had.
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    /// <summary>What a change to a document throws while no transaction is open.</summary>
    public class ModificationOutsideTransactionException : ApplicationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }

    /// <summary>What a pick throws when the user presses Esc.</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}
