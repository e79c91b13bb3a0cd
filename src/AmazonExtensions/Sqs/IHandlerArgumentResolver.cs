/*
 * Maps a message type name to a type; SqsListener treats a null result as an unsupported type.
 */
using System;

namespace TelleRo.AmazonExtensions.Sqs
{
    public interface IHandlerArgumentResolver
    {
        Type Resolve(string name);
    }
}
