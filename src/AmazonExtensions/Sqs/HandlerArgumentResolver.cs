/*
 * Finds, for each SQS message name, the request type that handles it. The constructor scans the
 * configured assemblies once and builds a map from the name in the SqsMessageAttribute on a
 * MediatR IRequestHandler<,> Handle method to that method's first parameter type. Resolve then
 * only reads that map. It returns null for a null or unknown name, so the caller decides what an
 * unhandled message means. A name claimed by two handlers makes construction throw, so the map
 * always holds one type per name.
 */
namespace TelleRo.AmazonExtensions.Sqs
{
    using MediatR;
    using Microsoft.Extensions.Options;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Defines the <see cref="HandlerArgumentResolver" />
    /// </summary>
    public sealed class HandlerArgumentResolver : IHandlerArgumentResolver
    {
        /// <summary>
        /// Defines the _arguments
        /// </summary>
        private readonly IDictionary<string, Type> _arguments;

        /// <summary>
        /// Initializes a new instance of the <see cref="HandlerArgumentResolver"/> class.
        /// </summary>
        /// <param name="options">The options<see cref="IOptions{SqsHandlerArgumentResolverConfiguration}"/></param>
        public HandlerArgumentResolver(IOptions<SqsHandlerArgumentResolverConfiguration> options)
        {
            // The assembly list comes from the options that AddSqsListener configures, and the
            // scan runs only here, once per resolver instance.
            _arguments = Find(options.Value.Assemblies);
        }

        /// <summary>
        /// The Find
        /// </summary>
        /// <param name="assemblies">The assemblies<see cref="Assembly[]"/></param>
        /// <returns>The <see cref="IDictionary{string, Type}"/></returns>
        private IDictionary<string, Type> Find(Assembly[] assemblies)
        {
            var arguments = new Dictionary<string, Type>();
            foreach (Assembly assembly in assemblies)
            {
                // Keeps only types that implement at least one closed IRequestHandler<,>
                // interface. Other types are never inspected further.
                var handlerTypes = assembly.GetTypes().Where(x => x.GetInterfaces().Any(y => IsHandlerType(y))).ToArray();
                foreach (Type type in handlerTypes)
                {
                    // One class can handle several request types, so each handler interface it
                    // implements is mapped on its own.
                    Type[] handlerInterfaces = type.GetInterfaces().Where(x => IsHandlerType(x)).ToArray();
                    foreach (Type handlerInterface in handlerInterfaces)
                    {
                        // The interface map gives the class's own implementing method, so the
                        // attribute is read from the handler class and not from the MediatR
                        // interface declaration.
                        MethodInfo handle = type.GetInterfaceMap(handlerInterface).TargetMethods.First();
                        // With inherit set to false, the attribute must sit on this method itself.
                        // A handler method without it is skipped and cannot be reached by name.
                        SqsMessageAttribute message = handle.GetCustomAttributes(false).OfType<SqsMessageAttribute>().FirstOrDefault();
                        if (message != null)
                        {
                            // For example, two handlers both tagged with the same name throw here,
                            // even when they are in different assemblies.
                            if (arguments.ContainsKey(message.Name))
                            {
                                throw new InvalidOperationException($"Sqs message name is used more than once (Name='{message.Name}').");
                            }
                            // The first parameter of Handle is the request object, so its type is
                            // what Resolve later returns for deserializing the message body.
                            arguments.Add(message.Name, handle.GetParameters().First().ParameterType);
                        }
                    }
                }

            }

            return arguments;
        }

        /// <summary>
        /// The Resolve
        /// </summary>
        /// <param name="name">The name<see cref="string"/></param>
        /// <returns>The <see cref="Type"/></returns>
        public Type Resolve(string name)
        {
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            if (name == null || !_arguments.TryGetValue(name, out Type type))
            {
                return null;
            }
            return type;
        }

        /// <summary>
        /// The IsHandlerType
        /// </summary>
        /// <param name="type">The type<see cref="Type"/></param>
        /// <returns>The <see cref="bool"/></returns>
        internal static bool IsHandlerType(Type type)
        {
            // IsGenericType is checked first because GetGenericTypeDefinition throws on a
            // non-generic type.
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IRequestHandler<,>);
        }
    }
}
