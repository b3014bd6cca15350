/*
 * Holds the XAML half of SchedulePage: the resource attribute links SchedulePage.xaml to the
 * class, and InitializeComponent builds the page from it.
 */
#pragma warning disable 1591

[assembly: global::Xamarin.Forms.Xaml.XamlResourceIdAttribute("CurtainController.SchedulePage.xaml", "SchedulePage.xaml", typeof(global::CurtainController.SchedulePage))]

namespace CurtainController {
    /// <summary>
    ///  Used for XAML compilation.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
    [global::Xamarin.Forms.Xaml.XamlFilePathAttribute("SchedulePage.xaml")]
    public partial class SchedulePage : global::Xamarin.Forms.ContentPage {
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.ListView listSchedule;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private void InitializeComponent() {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(SchedulePage));
            listSchedule = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.ListView>(this, "listSchedule");
        }
    }
}

#pragma warning restore 1591
