/*
 * Lets shared code subscribe to touches reported by MainActivity, by adding to or removing from
 * its globalTouchHandler event.
 */
using System;
using FenroMex.Services;
using Android.Views;
using Xamarin.Forms;

using droid = FenroMex.Droid;

[assembly: Dependency(typeof(droid.Services.GlobalTouch))]
namespace FenroMex.Droid.Services {
    public class GlobalTouch : IGlobalTouch
    {
        public GlobalTouch() { }
        public void Subscribe(EventHandler handler)
        {
            (Forms.Context as MainActivity).globalTouchHandler += handler;
        }
        /// <summary>
        /// Removal takes effect only for a delegate equal to one passed to Subscribe.
        /// </summary>
        public void Unsubscribe(EventHandler handler)
        {
            (Forms.Context as MainActivity).globalTouchHandler -= handler;
        }
    }
}
