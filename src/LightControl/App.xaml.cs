using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace LightControl
{
    public partial class App : Application
    {
        PhoneApplicationFrame rootFrame;

        public App()
        {
            InitializeComponent();

            // The phone navigates this frame to the manifest's MainPage.xaml.
            rootFrame = new PhoneApplicationFrame();
            rootFrame.Navigated += rootFrameNavigated;
        }

        private void rootFrameNavigated(object sender, NavigationEventArgs e)
        {
            // Shown only once the page is there, so the splash screen stays until then.
            RootVisual = rootFrame;
            rootFrame.Navigated -= rootFrameNavigated;
        }
    }
}
