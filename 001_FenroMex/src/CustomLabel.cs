/*
 * Declares an empty Label subclass, so it behaves exactly like a Label.
 */
using Xamarin.Forms;

namespace FenroMex
{
    public class CustomLabel : Label
    {
    }
}
