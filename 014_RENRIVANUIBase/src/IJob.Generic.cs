/*
 * A job whose Task yields a T, hiding the untyped Task.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace RENRIVAN.UIBase
{
    public interface IJob<T> : IJob, INotifyPropertyChanged
    {
        new Task<T> Task { get; set; }
    }
}
