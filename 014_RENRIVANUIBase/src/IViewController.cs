/*
 * Events a view model raises to ask its view to center or zoom.
 */
using System;

namespace RENRIVAN.UIBase
{
    public interface IViewController
    {
        event Action<IViewController> ViewCenter;
        event Action<IViewController> ViewZoomIn;
        event Action<IViewController> ViewZoomOut;
    }
}
