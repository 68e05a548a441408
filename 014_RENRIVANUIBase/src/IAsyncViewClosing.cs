/*
 * Lets a view model finish async work before its window closes.
 */
using System.Threading.Tasks;

namespace RENRIVAN.UIBase
{
    public interface IAsyncViewClosing
    {
        Task HandleViewClosingAsync(bool silent = false);
    }
}
