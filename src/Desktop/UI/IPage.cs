using System.Windows;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    /// <summary>A page of the main window: built once, then ticked by the window's timer.</summary>
    public interface IPage
    {
        UIElement Build();
        void Tick();
    }
}
