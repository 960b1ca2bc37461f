/*
 * Single-method abstraction for showing a brief text message.
 */
namespace FenroMex
{
    public interface IToast
    {
        void Show(string message);
    }
}
