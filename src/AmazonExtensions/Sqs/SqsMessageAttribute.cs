using System;

namespace TelleRo.AmazonExtensions.Sqs
{
    /// <summary>
    /// An attribute for sqs message mediator handlers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class SqsMessageAttribute : Attribute
    {
        /// <summary>
        /// Set only by the constructor; AllowMultiple is false, so a method carries at most one
        /// name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Initializes a new attribute
        /// </summary>
        /// <param name="name">A message type name</param>
        public SqsMessageAttribute(string name)
        {
            Name = name;
        }
    }
}
