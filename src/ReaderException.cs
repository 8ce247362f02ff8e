using System;

namespace QuameTro {
    /// <summary>
    /// A failure whose message is shown to the user as it is.
    /// </summary>
    internal sealed class ReaderException : Exception {
        public ReaderException(string message) : base(message) { }
    }
}
