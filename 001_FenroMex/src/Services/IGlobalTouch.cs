/*
 * Registers and later removes plain EventHandler callbacks for the touch service.
 */
using System;

namespace FenroMex.Services
{
    public interface IGlobalTouch
    {
        void Subscribe(EventHandler handler);
        void Unsubscribe(EventHandler handler);
    }
}
