using System;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using AlnoVio.Core.Resources;
using AlnoVio.Cross.ViewModels;

namespace AlnoVio.Cross.Views {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class HelpPage : BasePage<HelpViewModel> {

    public HelpPage() {
      InitializeComponent();
    }

    //  Handle tapping of a link to open an external browser
    //  https://stackoverflow.com/questions/53628744/xamarin-forms-open-link-on-webview-in-a-new-window
    //  https://stackoverflow.com/questions/41471904/handling-webview-url-click
    void HelpWebView_Navigating(object sender, WebNavigatingEventArgs e) {
      if (e.Url.StartsWith("file://") || e.Url.StartsWith("ms-appx-web:")) {
        // Do nothing, which keeps this web view navigating to this file
      }
      else {
        // Attempt to launch the external URL
        Launcher.TryOpenAsync(e.Url);
        // and cancel navigation in this web view
        e.Cancel = true;
      }
    }
	}
	
}
