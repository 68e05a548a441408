/*
 * Raising the event makes WindowService close the view model's window.
 */
using System;

namespace RENRIVAN.UIBase
{
    public interface IRequestCloseView
    {
        event Action RequestCloseView;
    }
}
