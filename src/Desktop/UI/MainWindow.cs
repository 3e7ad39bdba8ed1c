using System;
using System.Windows;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    public sealed class MainWindow : Window
    {
        public MainWindow(int page) { throw new NotImplementedException(); }
        public int PageIndex { get; private set; }
        public void ShowPage(int index) { throw new NotImplementedException(); }
        public void ReloadPage() { throw new NotImplementedException(); }
        public void SaveBounds() { throw new NotImplementedException(); }
        public void CloseForRebuild() { throw new NotImplementedException(); }
    }
}
