// Stand-in for Realm .NET 10.x (stubs/Realm, see README.md): the error a failed open surfaces as.
using System;

namespace Realms.Exceptions
{
    public class RealmException : Exception
    {
        public RealmException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
