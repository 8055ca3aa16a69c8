using System;

namespace TreehouseUI {
    /// <summary>
    /// Base exception class for errors that can occur when adding a node to
    /// the tree.
    /// </summary>
    public class NodeAddException : InvalidOperationException
    {
        /// <summary>
        /// Default no-argument constructor for NodeAddException.
        /// </summary>
        public NodeAddException() { }

        /// <summary>
        /// Constructor for NodeAddException with a message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public NodeAddException(string message) : base(message) { }

        /// <summary>
        /// Deserialization constructor for NodeAddException.
        /// </summary>
        /// <param name="info">Serialized data.</param>
        /// <param name="context">Serialization context.</param>
        protected NodeAddException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
        { }

        /// <summary>
        /// Constructor for NodeAddException with a message and inner
        /// exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        public NodeAddException(string message, Exception innerException)
            : base(message, innerException) { }
    }

    /// <summary>
    /// Exception indicating that a node doesn't support adding a child of the
    /// requested type.
    /// </summary>
    public class NodeDoesNotSupportAddingChildType : NodeAddException
    {
        /// <summary>
        /// Default no-argument constructor for
        /// NodeDoesNotSupportAddingChildType.
        /// </summary>
        public NodeDoesNotSupportAddingChildType() { }

        /// <summary>
        /// Constructor for NodeDoesNotSupportAddingChildType with a message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public NodeDoesNotSupportAddingChildType(string message)
            : base(message) { }

        /// <summary>
        /// Deserialization constructor for NodeDoesNotSupportAddingChildType.
        /// </summary>
        /// <param name="info">Serialized data.</param>
        /// <param name="context">Serialization context.</param>
        protected NodeDoesNotSupportAddingChildType(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
        { }

        /// <summary>
        /// Constructor for NodeDoesNotSupportAddingChildType with a message
        /// and inner exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        public NodeDoesNotSupportAddingChildType(
            string message,
            Exception innerException)
            : base(message, innerException) { }
    }

    /// <summary>
    /// Exception indicating that adding a child would create a cycle.
    /// </summary>
    public class NodeAddWouldCreateCycle : NodeAddException
    {
        /// <summary>
        /// Default no-argument constructor for NodeAddWouldCreateCycle.
        /// </summary>
        public NodeAddWouldCreateCycle() { }

        /// <summary>
        /// Constructor for NodeAddWouldCreateCycle with a message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public NodeAddWouldCreateCycle(string message) : base(message) { }

        /// <summary>
        /// Deserialization constructor for NodeAddWouldCreateCycle.
        /// </summary>
        /// <param name="info">Serialized data.</param>
        /// <param name="context">Serialization context.</param>
        protected NodeAddWouldCreateCycle(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
        { }

        /// <summary>
        /// Constructor for NodeAddWouldCreateCycle with a message and inner
        /// exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        public NodeAddWouldCreateCycle(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
