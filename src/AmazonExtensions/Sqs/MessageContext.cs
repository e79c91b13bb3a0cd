namespace TelleRo.AmazonExtensions.Sqs
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines the <see cref="MessageContext" />
    /// </summary>
    [DataContract]
    public class MessageContext
    {
        /// <summary>
        /// Defines the _context
        /// </summary>
        [DataMember(Name = "Context")]
        private readonly Dictionary<string, object> _context;

        /// <summary>
        /// Gets the Parent
        /// </summary>
        [DataMember(Name = "Parent")]
        public MessageContext Parent { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageContext"/> class.
        /// </summary>
        /// <param name="parent">The parent<see cref="MessageContext"/></param>
        public MessageContext(MessageContext parent = null)
        {
            // Parent is get-only, so the chain to a parent context can only be set here.
            this.Parent = parent;
            // This private field is marked DataMember, so it is serialized under "Context" even
            // though no public member exposes it.
            _context = new Dictionary<string, object>();
        }

        /// <summary>
        /// The object 
        /// </summary>
        /// <param name="name">The name<see cref="string"/></param>
        /// <returns>The <see cref="object"/></returns>
        public object this[string name]
        {
            // Reading a missing name throws KeyNotFoundException. Setting a name adds it or
            // replaces the existing value.
            get { return _context[name]; }
            set { _context[name] = value; }
        }
    }
}
