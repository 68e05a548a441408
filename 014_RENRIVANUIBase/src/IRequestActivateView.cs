/*
 * Raising the event makes WindowService activate the view model's window.
 */
using System;

namespace RENRIVAN.UIBase
{
    public interface IRequestActivateView
    {
        event Action RequestActivateView;
    }
}
