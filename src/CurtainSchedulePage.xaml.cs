/*
 * Hosts the curtain schedule screens as a tabbed page; its tabs and content come entirely from the
 * XAML that InitializeComponent loads.
 */
using Rssdp.Infrastructure;
using Rssdp;
using System.Net.Sockets;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;

namespace CurtainController

{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CurtainSchedulePage : Xamarin.Forms.TabbedPage
    {
        public CurtainSchedulePage()
        {
            InitializeComponent();
        }
    }
}
