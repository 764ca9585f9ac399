using Xamarin.Forms.Xaml;

// Every XAML file of 002 is compiled by XamlC, also those whose code-behind carries no XamlCompilation attribute.
[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
