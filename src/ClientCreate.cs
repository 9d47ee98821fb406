/*
 * Body of the client creation POST, serialized with web JSON naming.
 */
using System;

namespace FenleNex.Win.SharedDependencies.Connect
{
    public record ClientCreate(string Name, string AppName, string Platform, Guid Uuid, string ProductKey);
}
