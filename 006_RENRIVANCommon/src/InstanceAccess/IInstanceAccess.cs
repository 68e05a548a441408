using System;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.Common.InstanceAccess
{
    /// <summary>
    /// One user's claim on a shared instance. Dispose gives the access back.
    /// </summary>
    public interface IInstanceAccess : IDisposable
    {
        /// <summary>
        /// Completes once this user has the access.
        /// </summary>
        Task RequestAccessAsync(CancellationToken cancel);
    }

    /// <summary>
    /// An instance whose users take turns through access objects.
    /// </summary>
    public interface IInstanceAccessManaged
    {
        IInstanceAccess GetAccessObject();
    }
}
